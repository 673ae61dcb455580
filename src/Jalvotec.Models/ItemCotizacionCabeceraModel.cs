/*
 * Quotation line item linking a product to a quotation header, with quantity, price, optional
 * manual price, discount, subtotal and total held as stored values.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ItemCotizacionCabeceraModel
    {
        /// <summary>
        /// Cantidad is an int here, whereas the invoice and credit-note items use decimal
        /// quantities.
        /// </summary>
        public int Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public long IdProducto { get; set; }
        public long IdProformaCabecera { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        public decimal? PrecioManual { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public string Descripcion { get; set; }
        public long IdProformaDetalle { get; set; }
    }
}
