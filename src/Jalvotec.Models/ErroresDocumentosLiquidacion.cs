/*
 * Pairs an error message with its error type for liquidation documents.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ErroresDocumentosLiquidacion
    {
        public string Error { get; set; }
        public string TipoError { get; set; }
    }
}
