using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ItemCotizacionCabeceraModel
    {
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public long? IdProducto { get; set; }
        public long IdProformaCabecera { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
    }
}
