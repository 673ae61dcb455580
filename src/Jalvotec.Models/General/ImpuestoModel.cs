/*
 * Tax catalog entry; Tarifa is a nullable decimal rate, so a tax can exist without one.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class ImpuestoModel
    {
        public string CodigoImpuesto { get; set; }
        public long IdImpuesto { get; set; }
        public string NombreImpuesto { get; set; }
        public decimal? Tarifa { get; set; }
    }
}
