using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosNotaCreditoGeneradosViewModel
    {
        public string Documentos { get; set; }
    }
}
