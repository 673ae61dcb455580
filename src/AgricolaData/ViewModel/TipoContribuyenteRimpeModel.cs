using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class TipoContribuyenteRimpeModel
    {
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public long? IdTipoContribuyenteRimpe { get; set; }
    }
}
