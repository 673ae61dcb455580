using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosGeneradosModel
    {
        public string Documentos { get; set; }
    }
}
