/*
 * Entity for one voucher line of a reimbursement invoice: the voucher text, its tax base, the tax
 * it falls under and the tax amount. It is tied to its header by
 * IdDocumentoFacturaReembolsoCabecera and carries audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoFacturaReembolsoDetalleComprobante
    {
        [Key]
        public long IdDocumentoFacturaReembolsoDetalleComprobante { get; set; }
        public bool Activo { get; set; }
        public decimal BaseImponible { get; set; }
        public string Comprobante { get; set; }
        public string DetalleDocumento { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public long? IdDocumentoFacturaReembolsoCabecera { get; set; }
        /// <summary>
        /// Nullable key for the Impuesto navigation, so a line may carry no tax row.
        /// </summary>
        public long? IdImpuesto { get; set; }
        public virtual Impuesto Impuesto { get; set; }
        public decimal TotalImpuestoReembolso { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
    }
}
