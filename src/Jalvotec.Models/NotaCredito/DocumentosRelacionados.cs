/*
 * Reference to a related document: its header id and sequential number.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.NotaCredito
{
    public class DocumentosRelacionados
    {
        public long IdDocumentoCabeceraRelacionado { get; set; }
        public string Secuencial { get; set; }
    }
}
