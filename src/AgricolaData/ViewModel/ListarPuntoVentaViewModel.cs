using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarPuntoVentaViewModel
    {
        public string PuntosVenta { get; set; }
    }
}
