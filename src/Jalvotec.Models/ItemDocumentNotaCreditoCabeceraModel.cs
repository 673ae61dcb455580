/*
 * Credit note line item, shaped like ItemDocumentCabeceraModel without Fecha and IdImpuesto, and
 * keyed to a credit-note header.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ItemDocumentNotaCreditoCabeceraModel
    {
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public long? IdNotaCreditoCabecera { get; set; }
        public long IdNotaCreditodDetalle { get; set; }
        public long? IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        public decimal? PrecioManual { get; set; }
        public decimal Subtotal { get; set; }
        /// <summary>
        /// TienePrecioManual flags manual pricing explicitly, alongside the nullable PrecioManual
        /// value.
        /// </summary>
        public bool TienePrecioManual { get; set; }
        public decimal Total { get; set; }
        public decimal? ValorDescuento { get; set; }
        public string Descripcion { get; set; }
    }
}
