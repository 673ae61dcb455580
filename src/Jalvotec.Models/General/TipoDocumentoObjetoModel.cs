/*
 * Document type catalog entry with code, name and a nullable IdTipoDocumento.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class TipoDocumentoObjetoModel
    {
        public string Codigo { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string Nombre { get; set; }
    }
}
