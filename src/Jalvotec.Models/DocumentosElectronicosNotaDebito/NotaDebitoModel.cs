/*
 * A model for one NotaDebito document. It holds totals, the modified document with its reason and
 * value, party and location ids, line items, per-stage status flags with error messages, and
 * per-stage file paths. Items and ErroresDocumentos start as empty lists. Unlike
 * DocumentoElectronicoModel, IdEmpresa, IdEstablecimiento and IdPuntoVenta are non-nullable here
 * and read 0 when unset.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosNotaDebito
{
    public class NotaDebitoModel
    {
        /// <summary>
        /// ClaveAccesoComprobanteRelacionado, FechaEmisionComprobanteRelacionado,
        /// IdTipoDocumentoRelacionado and SecuencialComprobanteRelacionado describe the referenced
        /// document; none of them is required by this class.
        /// </summary>
        public string ClaveAccesoComprobanteRelacionado { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string ComprobanteModificadoMotivoModificacion { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        public bool DocAnulado { get; set; }
        /// <summary>
        /// Each nullable Doc* flag pairs by name with a MensajeError* string and a lowercase path*
        /// string; for example, DocFirmado goes with MensajeErrorocFirmado and pathDocFirmado.
        /// Nothing here keeps the three in step.
        /// </summary>
        public bool? DocAutorizado { get; set; }
        public bool DocCobrado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocRecibido { get; set; }
        public bool? DocRide { get; set; }
        public bool? DocXmlGenerado { get; set; }
        public string DocumentoModificaRazonModificacion { get; set; }
        /// <summary>
        /// DocumentoModificaValorModificacion is nullable, and nothing links it to
        /// ComprobantevTotal or the item subtotals.
        /// </summary>
        public decimal? DocumentoModificaValorModificacion { get; set; }
        public List<ErroresDocumentosNotaCredito> ErroresDocumentos { get; set; } = new List<ErroresDocumentosNotaCredito>();
        public bool Exitoso { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public DateTime? FechaCobrado { get; set; }
        /// <summary>
        /// FechaEmision is nullable here, but FechaEntrega and FechaRegistro are not, so those two
        /// read DateTime.MinValue when never set.
        /// </summary>
        public DateTime? FechaEmision { get; set; }
        public DateTime? FechaEmisionComprobanteRelacionado { get; set; }
        public DateTime FechaEntrega { get; set; }
        public DateTime FechaRegistro { get; set; }
        public long IdEmpresa { get; set; }
        public long IdEstablecimiento { get; set; }
        /// <summary>
        /// A single nullable IdImpuesto sits on the header, while ItemNotaDebitoModel lines carry
        /// no tax id of their own.
        /// </summary>
        public long? IdImpuesto { get; set; }
        public long IdNotaDebitoCabecera { get; set; }
        public long? IdPersona { get; set; }
        public long IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdTipoDocumentoRelacionado { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public List<ItemNotaDebitoModel> Items { get; set; } = new List<ItemNotaDebitoModel>();
        public string Mensaje { get; set; }
        public string MensajeErrorCorreoEnviado { get; set; }
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRecibido { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string NombrePersona { get; set; }
        public string NombreTipoDocumento { get; set; }
        /// <summary>
        /// NumDocumento is a non-nullable int, so an unset value reads as 0.
        /// </summary>
        public int NumDocumento { get; set; }
        /// <summary>
        /// NumeroDecimales defaults to 0, and nothing in this class rounds amounts with it.
        /// </summary>
        public int NumeroDecimales { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string Secuencial { get; set; }
        public string SecuencialComprobanteRelacionado { get; set; }
        public decimal TotalDescuento { get; set; }
        public string pathDocAutorizado { get; set; }
        public string pathDocFirmado { get; set; }
        public string pathDocRecibido { get; set; }
        public string pathDocRide { get; set; }
        public string pathDocXmlGenerado { get; set; }
    }
}
