/*
 * Filter criteria for listing electronic documents; every field is nullable or a string, so any
 * criterion can be left unset.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class FiltrosDocumentosElectronicosModel
    {
        public string Codigo { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public long? IdPersona { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string TipoSeleccion { get; set; }
    }
}
