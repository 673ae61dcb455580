using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class TipoPersonaModel
    {
        public string Codigo { get; set; }
        public long IdTipoPersona { get; set; }
        public string Nombre { get; set; }
    }
}
