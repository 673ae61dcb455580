using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarCotizacionesGeneradasViewModel
    {
        public string Cotizaciones { get; set; }
    }
}
