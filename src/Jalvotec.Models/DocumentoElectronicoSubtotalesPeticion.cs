/*
 * The input for computing one line's subtotals: quantity, price, date, tax id, an optional product
 * id and optional discount values. TienePrecioManual is a separate flag, so a non-null
 * PrecioManual does not set it by itself.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoSubtotalesPeticion
    {
        public decimal Cantidad { get; set; }
        public DateTime Fecha { get; set; }
        public long IdImpuesto { get; set; }
        public long? IdProducto { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public decimal Precio { get; set; }
        public decimal? PrecioManual { get; set; }
        public bool TienePrecioManual { get; set; }
        public decimal? ValorDescuento { get; set; }
    }
}
