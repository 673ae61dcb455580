using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosGeneradosLiquidacionesViewModel
    {
        public string Documentos { get; set; }
    }
}
