/*
 * One error entry: the text in Error and a TipoError string that classifies it.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosGuia
{
    public class ErroresDocumentosGuiaRemision
    {
        public string Error { get; set; }
        public string TipoError { get; set; }
    }
}
