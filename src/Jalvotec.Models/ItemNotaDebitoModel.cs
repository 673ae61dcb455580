using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ItemNotaDebitoModel
    {
        public decimal Cantidad { get; set; }
        public long IdNotaDebitoCabecera { get; set; }
        public long? IdProducto { get; set; }
        public string NombreProducto { get; set; }
    }
}
