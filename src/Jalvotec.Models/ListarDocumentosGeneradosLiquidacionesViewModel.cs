/*
 * Wraps liquidation documents in one list that starts null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarDocumentosGeneradosLiquidacionesViewModel
    {
        public List<DocumentoElectronicoLiquidacionModel> Documentos { get; set; }
    }
}
