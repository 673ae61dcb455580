using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class PdfDTO
    {
        public string Id { get; set; }
        public string RucEmpresa { get; set; }
    }
}
