using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosRetenciones
    {
        public string Retenciones { get; set; }
    }
}
