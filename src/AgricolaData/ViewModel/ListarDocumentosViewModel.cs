/*
 * Wraps the Documentos list, which is null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarDocumentosViewModel
    {
        public List<ItemDocumentosViewModel> Documentos { get; set; }
    }
}
