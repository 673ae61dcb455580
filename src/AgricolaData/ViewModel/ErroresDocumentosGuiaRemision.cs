using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ErroresDocumentosGuiaRemision
    {
        public string Error { get; set; }
        public string TipoError { get; set; }
    }
}
