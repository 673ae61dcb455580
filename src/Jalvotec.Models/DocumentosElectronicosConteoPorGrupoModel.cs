using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentosElectronicosConteoPorGrupoModel
    {
        public string NumDocsAnulados { get; set; }
        public string NumDocsCobrados { get; set; }
        public string NumDocsEmitidos { get; set; }
        public string NumDocsErrores { get; set; }
        public string NumDocsNoEnviados { get; set; }
        public string NumOrdenesCaducadas { get; set; }
    }
}
