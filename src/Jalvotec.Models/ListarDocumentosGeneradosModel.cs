/*
 * Wraps electronic documents in a list that starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosGeneradosModel
    {
        public List<DocumentoElectronicoModel> Documentos { get; set; } = new List<DocumentoElectronicoModel>();
    }
}
