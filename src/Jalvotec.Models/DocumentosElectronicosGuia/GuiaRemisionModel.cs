/*
 * A model for one GuiaRemision document. It covers departure and arrival points, route, transport
 * dates, carrier and plate, recipient data, a related document, line items, and per-stage status
 * flags with matching error messages. Items and ErroresDocumentos start as empty lists. Its flag
 * and message fields mirror DocumentoElectronicoModel, but it uses its own item and error types.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosGuia
{
    public class GuiaRemisionModel
    {
        /// <summary>
        /// ClaveAccesoComprobanteRelacionado, FechaEmisionComprobanteRelacionado,
        /// IdTipoDocumentoDocumentoRelacionado and SecuencialComprobanteRelacionado together
        /// describe one referenced document. Nothing here requires them all to be set.
        /// </summary>
        public string ClaveAccesoComprobanteRelacionado { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string Descripcion { get; set; }
        public string DestinatarioCodigoEstablecimiento { get; set; }
        public string DestinatarioIdentificacion { get; set; }
        public string DestinatarioRazonSocial { get; set; }
        public string Destino { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// DocAnulado and DocCobrado are plain bools; the other Doc* flags are nullable. Each
        /// nullable flag pairs by name with a MensajeError* string further down, and nothing keeps
        /// them consistent.
        /// </summary>
        public bool DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool DocCobrado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocRecibido { get; set; }
        public bool? DocRide { get; set; }
        public bool? DocXmlGenerado { get; set; }
        public string DocumentoAduanero { get; set; }
        public List<ErroresDocumentosGuiaRemision> ErroresDocumentos { get; set; } = new List<ErroresDocumentosGuiaRemision>();
        public bool Exitoso { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        /// <summary>
        /// FechaEmision and FechaRegistro are non-nullable and read DateTime.MinValue when unset.
        /// The authorization, cancellation, delivery and transport dates are nullable.
        /// </summary>
        public DateTime FechaEmision { get; set; }
        public DateTime? FechaEmisionComprobanteRelacionado { get; set; }
        public DateTime? FechaEntrega { get; set; }
        public DateTime? FechaFinTransporte { get; set; }
        public DateTime? FechaInicioTransporte { get; set; }
        public DateTime FechaRegistro { get; set; }
        public long IdDocumentoaGuiRemisionCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdEstablecimientoDestino { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdTipoDocumentoDocumentoRelacionado { get; set; }
        public long? IdTransportista { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public List<ItemGuiaRemisionModel> Items { get; set; } = new List<ItemGuiaRemisionModel>();
        public string Mensaje { get; set; }
        public string MensajeErrorCorreoEnviado { get; set; }
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRecibido { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string MotivoTranslado { get; set; }
        public string NombrePersona { get; set; }
        public string NombreTipoDocumento { get; set; }
        public string NombreTransportista { get; set; }
        /// <summary>
        /// NumDocumento is a nullable int here, whereas DocumentoElectronicoModel uses a string and
        /// NotaDebitoModel uses a non-nullable int, so copying between them needs conversion.
        /// </summary>
        public int? NumDocumento { get; set; }
        /// <summary>
        /// NumeroDecimales is an int that defaults to 0. Nothing here applies it to amounts, and
        /// the amounts in ItemGuiaRemisionModel are strings.
        /// </summary>
        public int NumeroDecimales { get; set; }
        public string Placa { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string PuntoLlegada { get; set; }
        public string PuntoPartida { get; set; }
        public string Ruta { get; set; }
        public string Secuencial { get; set; }
        public string SecuencialComprobanteRelacionado { get; set; }
    }
}
