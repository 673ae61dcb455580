/*
 * Full credit-note view: issuer location codes and addresses, the buyer, the document it modifies,
 * amounts, the line items, and a status flag with an error message for each processing step. Items
 * and ErroresDocumentos start as empty lists; Exitoso and Mensaje report the outcome of an
 * operation.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class NotaCreditoModel
    {
        public string ClaveAccesoXML { get; set; }
        public string CodVendedor { get; set; }
        public string CodigoEstablecimiento { get; set; }
        public string CodigoPuntoVenta { get; set; }
        /// <summary>
        /// The Comprobantev fields hold the document totals; the non-nullable ones read 0 when
        /// unset and the nullable ones read null.
        /// </summary>
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal? ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public long? DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// DocAnulado and DocCobrado are plain bools, while the step flags (XML generated, signed,
        /// received, authorized, RIDE, send) are nullable, so each step can also be in a
        /// not-yet-known state.
        /// </summary>
        public bool DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool DocCobrado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocRecibido { get; set; }
        public bool? DocRide { get; set; }
        public bool? DocXmlGenerado { get; set; }
        public List<ErroresDocumentosNotaCredito> ErroresDocumentos { get; set; } = new List<ErroresDocumentosNotaCredito>();
        public bool Exitoso { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public DateTime? FechaCobro { get; set; }
        public DateTime FechaEmision { get; set; }
        /// <summary>
        /// FechaEmisionDocumentoRelacionado, IdDocumentoCabeceraRelacionado and
        /// SecuencialDocumentoCabeceraRelacionado together identify the modified document; only the
        /// sequential is nullable, being a string.
        /// </summary>
        public DateTime FechaEmisionDocumentoRelacionado { get; set; }
        public DateTime FechaRegistro { get; set; }
        public long IdDocumentoCabeceraRelacionado { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long IdNotaCreditoCabecera { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        /// <summary>
        /// IdTipoDocumento, TipoDocumento and NombreTipoDocumento describe this note's own type,
        /// while IdTipoDocumentoModificado refers to the type of the modified document.
        /// </summary>
        public long? IdTipoDocumentoModificado { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public List<ItemDocumentNotaCreditoCabeceraModel> Items { get; set; } = new List<ItemDocumentNotaCreditoCabeceraModel>();
        public string Mensaje { get; set; }
        /// <summary>
        /// The MensajeError strings match the step flags above, holding the failure text for the
        /// correo, autorizado, recibido, RIDE, XML and firmado steps.
        /// </summary>
        public string MensajeErrorCorreoEnviado { get; set; }
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRecibido { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string NombrePersona { get; set; }
        public string NombreTipoDocumento { get; set; }
        public int NumDocumento { get; set; }
        public int NumeroDecimales { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        /// <summary>
        /// PorcentajeIVA is text, not a number, so callers must parse it before doing any
        /// arithmetic.
        /// </summary>
        public string PorcentajeIVA { get; set; }
        public string RazonModificacion { get; set; }
        public string Secuencial { get; set; }
        public string SecuencialDocumentoCabeceraRelacionado { get; set; }
        public string TipoDocumento { get; set; }
        public decimal TotalDescuento { get; set; }
    }
}
