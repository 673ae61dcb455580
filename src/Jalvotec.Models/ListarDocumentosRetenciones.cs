/*
 * Wraps retention documents in Retenciones, a list that starts null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosRetenciones
    {
        public List<DocumentoRetencionModel> Retenciones { get; set; }
    }
}
