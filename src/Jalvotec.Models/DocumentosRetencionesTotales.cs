using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentosRetencionesTotales
    {
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public decimal TotalRetenido { get; set; }
    }
}
