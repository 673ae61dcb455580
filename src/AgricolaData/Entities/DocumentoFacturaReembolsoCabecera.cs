/*
 * Entity for a reimbursement invoice header. It holds company, establishment, payment and person
 * links, issue and due dates, and totals split by tax band. It also carries the reimbursement
 * provider and establishment, the data of the document under retention, the access key, and flags
 * for XML generation, signing, sending and authorization.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoFacturaReembolsoCabecera
    {
        [Key]
        public long IdDocumentoFacturaReembolsoCabecera { get; set; }
        public bool Activo { get; set; }
        /// <summary>
        /// Text of the access key; it stays null until something sets it.
        /// </summary>
        public string ClaveAccesoXML { get; set; }
        public string CodVendedor { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        /// <summary>
        /// These band totals are nullable, unlike ComprobantevSubtotal0, ComprobantevIvatotal and
        /// ComprobantevTotal. An unset band therefore reads as null rather than zero, and sums over
        /// them must handle null.
        /// </summary>
        public decimal? ComprobantevIvatotalIva5 { get; set; }
        public decimal? ComprobantevIvatotalIva8 { get; set; }
        public decimal? ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotal5 { get; set; }
        public decimal? ComprobantevSubtotalExcento { get; set; }
        public decimal? ComprobantevSubtotalIva8 { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public long? DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// The status flags are plain bools, so a new row starts with all of them false.
        /// </summary>
        public bool DocAutorizado { get; set; }
        public bool DocEnviar { get; set; }
        public bool DocFirmado { get; set; }
        public bool DocXmlGenerado { get; set; }
        public virtual Empresa Empresa { get; set; }
        public bool EsOrdenFacturacionCargada { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        public string EstablecimientoReembolso { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime? FechaEmisionDocumentoObjetoRetencio { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public virtual FormaPago FormaPago { get; set; }
        /// <summary>
        /// The only required link: the receiving company, establishment, payment, person, point of
        /// sale and type ids are all nullable.
        /// </summary>
        public long IdEmpresa { get; set; }
        public long? IdEmpresaReceptora { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long? IdTipoTipoPersona { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public string NumAutorizacionDOcumentoObjetoRetencion { get; set; }
        public string NumDocumento { get; set; }
        public virtual Persona Persona { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string ProvReembolso { get; set; }
        public string PuntoEmision { get; set; }
        public string Secuencial { get; set; }
        public string SecuencialNumAutorizacionDOcumentoObjetoRetencion { get; set; }
        public string UsuarioCreacion { get; set; }
    }
}
