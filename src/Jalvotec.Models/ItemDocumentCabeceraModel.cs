/*
 * Document line item with a decimal quantity, a tax id, prices and discounts; Subtotal and Total
 * are plain properties and are not computed here.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ItemDocumentCabeceraModel
    {
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public DateTime Fecha { get; set; }
        public long? IdDocumentoCabecera { get; set; }
        /// <summary>
        /// IdImpuesto is non-nullable while IdProducto is nullable, so a line always carries a tax
        /// id but can lack a catalog product.
        /// </summary>
        public long IdImpuesto { get; set; }
        public long? IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// PrecioManual is nullable, so a line can carry only the catalog Precio.
        /// </summary>
        public decimal? PrecioManual { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public decimal? ValorDescuento { get; set; }
        public long? IdDocumentoDetalle { get; set; }
        public string Descripcion { get; set; }
    }
}
