/*
 * A tax-type option with an id, a code and a name. Tarifa is nullable, so an entry can carry no
 * rate at all.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class TipoImpuestoModel
    {
        public string Codigo { get; set; }
        public long IdImpuesto { get; set; }
        public string Nombre { get; set; }
        public decimal? Tarifa { get; set; }
    }
}
