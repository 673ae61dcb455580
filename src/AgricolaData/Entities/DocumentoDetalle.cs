/*
 * Entity for one document line: quantity, price, discount, subtotal and total for a product, tied
 * by IdDocumentoCabecera to its DocumentoCabecera header. It also records who created, changed or
 * deleted the line, and when.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoDetalle
    {
        [Key]
        public long IdDocumentoDetalle { get; set; }
        public bool Activo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public string DetalleDocumento { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        /// <summary>
        /// Nullable, unlike the amounts, so a line may be stored without a header id.
        /// </summary>
        public long? IdDocumentoCabecera { get; set; }
        public long? IdProducto { get; set; }
        public long? IdUnidadMedida { get; set; }
        public decimal Precio { get; set; }
        public virtual Producto Producto { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public string UsuarioModificacion { get; set; }
        /// <summary>
        /// Nullable, while Descuento is not; readers must handle null here separately from a zero
        /// discount.
        /// </summary>
        public decimal? ValorDescuento { get; set; }
        public virtual DocumentoCabecera DocumentoCabecera { get; set; }
        public decimal? CantidadModificado { get; set; }
    }
}
