/*
 * One NotaDebito line. Cantidad is an int, so fractional quantities cannot be held. Precio,
 * Subtotal and Descuento are decimals, and the header id is nullable.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosNotaDebito
{
    public class ItemNotaDebitoModel
    {
        public int Cantidad { get; set; }
        public long? IdNotaDebitoCabecera { get; set; }
        public long IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
    }
}
