using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarEstablecimientoViewModel
    {
        public string Establecimiento { get; set; }
    }
}
