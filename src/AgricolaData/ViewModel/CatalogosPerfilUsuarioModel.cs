using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class CatalogosPerfilUsuarioModel
    {
        public int NumeroDecimales { get; set; }
        public string Profesiones { get; set; }
        public string TiposContribuyenteRimpe { get; set; }
        public string TiposExportador { get; set; }
        public string TiposPersona { get; set; }
    }
}
