using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarGuiasRemisionModel
    {
        public string Guias { get; set; }
    }
}
