/*
 * Extends DocumentoElectronicoModel, inheriting every header, amount, status and item field. It
 * adds establishment and emission-point strings, identification and person-type ids, and fields
 * describing a referenced document.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoFacturadorModel : DocumentoElectronicoModel
    {
        public string CodigoEstablecimiento { get; set; }
        public string Establecimiento { get; set; }
        public DateTime FechaEmisionDocumentoObjetoRetencio { get; set; }
        public string IDProvReembolso { get; set; }
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long IdTipoTipoPersona { get; set; }
        /// <summary>
        /// Items2 starts as its own empty list, separate from the inherited Items list, so the two
        /// are filled independently.
        /// </summary>
        public List<ItemDocumentoDetalleRetencionModel> Items2 { get; set; } = new List<ItemDocumentoDetalleRetencionModel>();
        public string NumAutorizacionDOcumentoObjetoRetencion { get; set; }
        public string NumSecuencialDocObjetoRetencion { get; set; }
        public string PuntoEmision { get; set; }
    }
}
