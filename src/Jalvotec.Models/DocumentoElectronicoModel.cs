/*
 * A shared header model for an electronic document. It holds amounts, party and location ids, ten
 * free-text additional-information slots, line items, and per-stage status flags, each with its
 * own error message. Items and ErroresDocumentos start as empty lists.
 * DocumentoElectronicoFacturadorModel builds on this class, so any change here affects it too.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoModel
    {
        public string ClaveAccesoXML { get; set; }
        public string CodVendedor { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        /// <summary>
        /// ComprobantevSubtotal12 and ComprobantevSubtotalNoIva are nullable. The base subtotal,
        /// zero subtotal, tax total and total are not nullable and default to 0.
        /// </summary>
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string CorreoReceptor { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// DiasCredito is a long here but an int in CotizacionModel, so copying a value from here
        /// into a quotation needs an explicit cast.
        /// </summary>
        public long DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// DocAnulado and DocCobrado are plain bools. The other Doc* stage flags are nullable, so
        /// each one can be true, false or not yet set.
        /// </summary>
        public bool DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool DocCobrado { get; set; }
        /// <summary>
        /// Each nullable Doc* flag pairs by name with a MensajeError* string below; for example,
        /// DocRecibido pairs with MensajeErrorDocRecibido. Nothing here keeps a flag and its
        /// message consistent.
        /// </summary>
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocRecibido { get; set; }
        public bool? DocRide { get; set; }
        public bool? DocXmlGenerado { get; set; }
        public List<ErroresDocumentos> ErroresDocumentos { get; set; } = new List<ErroresDocumentos>();
        public bool Exitoso { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public DateTime? FechaCobro { get; set; }
        /// <summary>
        /// FechaEmision and FechaRegistro are non-nullable and read DateTime.MinValue when never
        /// set, unlike the nullable FechaAnulacion, FechaCobro and FechaVencimiento.
        /// </summary>
        public DateTime FechaEmision { get; set; }
        public DateTime FechaRegistro { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public long IdDocumentoCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        /// <summary>
        /// InformacionAdicional_1 through InformacionAdicional_10 are ten independent strings. Any
        /// of them may be null, and none is validated here.
        /// </summary>
        public string InformacionAdicional_1 { get; set; }
        public string InformacionAdicional_10 { get; set; }
        public string InformacionAdicional_2 { get; set; }
        public string InformacionAdicional_3 { get; set; }
        public string InformacionAdicional_4 { get; set; }
        public string InformacionAdicional_5 { get; set; }
        public string InformacionAdicional_6 { get; set; }
        public string InformacionAdicional_7 { get; set; }
        public string InformacionAdicional_8 { get; set; }
        public string InformacionAdicional_9 { get; set; }
        public List<ItemDocumentCabeceraModel> Items { get; set; } = new List<ItemDocumentCabeceraModel>();
        public string Mensaje { get; set; }
        public string MensajeErrorCorreoEnviado { get; set; }
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRecibido { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string NombrePersona { get; set; }
        public string NumDocumento { get; set; }
        /// <summary>
        /// PorcentajeDescuento is nullable here while TotalDescuento is not; in CotizacionModel
        /// both are non-nullable.
        /// </summary>
        public decimal? PorcentajeDescuento { get; set; }
        public string RUC { get; set; }
        public string Secuencial { get; set; }
        public string TipoDocumento { get; set; }
        public decimal TotalDescuento { get; set; }
    }
}
