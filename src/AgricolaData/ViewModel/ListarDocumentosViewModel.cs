using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarDocumentosViewModel
    {
        public string Documentos { get; set; }
    }
}
