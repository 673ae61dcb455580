/*
 * Pairs an error message with its type; NotaCreditoModel collects these in ErroresDocumentos.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ErroresDocumentosNotaCredito
    {
        public string Error { get; set; }
        public string TipoError { get; set; }
    }
}
