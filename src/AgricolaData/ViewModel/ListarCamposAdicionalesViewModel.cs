using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarCamposAdicionalesViewModel
    {
        public string lista { get; set; }
    }
}
