/*
 * Entity for a proforma header. It holds company, customer, establishment, point of sale, payment
 * and document type links, dates, credit days, the discount percentage and totals split by tax
 * band. Unlike the credit note header, it has no access key and no electronic status flags.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ProformaCabecera
    {
        [Key]
        public long IdProformaCabecera { get; set; }
        public bool Activo { get; set; }
        public string CodVendedor { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        /// <summary>
        /// The 5 and 8 tax totals are required, while their subtotals below are nullable; readers
        /// must expect a value here but possibly null there.
        /// </summary>
        public decimal ComprobantevIvatotal5 { get; set; }
        public decimal ComprobantevIvatotal8 { get; set; }
        public decimal ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotal5 { get; set; }
        public decimal? ComprobantevSubtotal8 { get; set; }
        public decimal ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// An int?, while the reimbursement header stores credit days as long?.
        /// </summary>
        public int? DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        public DateTime? FechaCreacion { get; set; }
        public DateTime? FechaEmision { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public string NumDocumento { get; set; }
        /// <summary>
        /// Required here, while the other headers keep this percentage nullable.
        /// </summary>
        public decimal PorcentajeDescuento { get; set; }
        public string Secuencial { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
        public virtual TipoDocumento TipoDocumento { get; set; }
    }
}
