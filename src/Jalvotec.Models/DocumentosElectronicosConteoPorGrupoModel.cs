/*
 * Six independent int counters, one per document group, each starting at 0. No total is stored, so
 * callers must sum the counters themselves.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentosElectronicosConteoPorGrupoModel
    {
        public int NumDocsAnulados { get; set; }
        public int NumDocsCobrados { get; set; }
        public int NumDocsEmitidos { get; set; }
        public int NumDocsErrores { get; set; }
        public int NumDocsNoEnviados { get; set; }
        public int NumOrdenesCaducadas { get; set; }
    }
}
