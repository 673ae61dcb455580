/*
 * Wraps a list of NotaCreditoModel entries; the list starts null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosNotaCreditoGeneradosViewModel
    {
        public List<NotaCreditoModel> Documentos { get; set; }
    }
}
