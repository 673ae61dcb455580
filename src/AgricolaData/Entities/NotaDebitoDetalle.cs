/*
 * Entity for one line of a debit note: product, unit, quantity, price, discount, subtotal and
 * total, tied by the nullable IdNotaDebitoCabecera to its header.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class NotaDebitoDetalle
    {
        [Key]
        public long IdNotaDebitoDetalle { get; set; }
        public bool Activo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public string DetalleDocumento { get; set; }
        public DateTime FechaCreacion { get; set; }
        public long? IdNotaDebitoCabecera { get; set; }
        public long? IdProducto { get; set; }
        public long? IdUnidadMedida { get; set; }
        public decimal Precio { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }
        public string UsuarioCreacion { get; set; }
        /// <summary>
        /// Nullable beside the required Descuento, so a stored line may have no discount value.
        /// </summary>
        public decimal? ValorDescuento { get; set; }
    }
}
