/*
 * Entity for a credit note header. It holds company, customer, establishment, point of sale,
 * payment and type links, the type, number and reason of the document it modifies, and totals by
 * tax band. Flags track the electronic document through XML generation, signing, sending, receipt,
 * authorization and RIDE, with separate error text fields and a cancellation flag and date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class NotaCreditoCabecera
    {
        [Key]
        public long IdNotaCreditoCabecera { get; set; }
        public bool Activo { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string CodVendedor { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        /// <summary>
        /// The only nullable subtotal in this class; sums over the totals must handle it.
        /// </summary>
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// A required whole number, unlike the nullable credit days in the other headers.
        /// </summary>
        public long DiasVencimiento { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// Paired with FechaAnulacion below, which stays null while the note is not cancelled.
        /// </summary>
        public bool DocAnulado { get; set; }
        public bool DocAutorizado { get; set; }
        public bool DocEnviar { get; set; }
        public bool DocFirmado { get; set; }
        public bool DocRecibido { get; set; }
        public bool DocRide { get; set; }
        public bool DocXmlGenerado { get; set; }
        public DateTime? FechaCobrado { get; set; }
        public DateTime? FechaCreacion { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        /// <summary>
        /// The only required link; every other Id property here is nullable.
        /// </summary>
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdTipoDocumentoModificado { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public string MensajeErrorCorreoEnviado { get; set; }
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRecibido { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string NumDocModificado { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string RazonModificacion { get; set; }
        public string Secuencial { get; set; }
        public virtual TipoDocumento TipoDocumento { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
