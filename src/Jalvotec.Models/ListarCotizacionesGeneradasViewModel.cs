/*
 * Wraps a list of CotizacionModel entries; the list starts null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarCotizacionesGeneradasViewModel
    {
        public List<CotizacionModel> Cotizaciones { get; set; }
    }
}
