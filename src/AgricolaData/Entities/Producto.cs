/*
 * Entity for a product or service a company sells: code, name, price, tax, article type, category
 * and unit, with audit fields. Its Impuesto and UnidadMedida navigations follow IdImpuesto and
 * IdUnidadMedida.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Producto
    {
        [Key]
        public long IdProducto { get; set; }
        public bool Activo { get; set; }
        public string Codigo { get; set; }
        public string CodigoAuxiliar { get; set; }
        public string Descripcion { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public long? IdCategoria { get; set; }
        public long IdEmpresa { get; set; }
        /// <summary>
        /// Nullable, so a product need not belong to one establishment.
        /// </summary>
        public long? IdEstablecimiento { get; set; }
        /// <summary>
        /// Required, so every product points to a tax row, even when ProductoIva is false.
        /// </summary>
        public long IdImpuesto { get; set; }
        public long IdTipoArticulo { get; set; }
        public long? IdUnidadMedida { get; set; }
        public virtual Impuesto Impuesto { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// Nullable, so null means unset rather than false.
        /// </summary>
        public bool? PrecioManual { get; set; }
        public bool ProductoIva { get; set; }
        public virtual UnidadMedida UnidadMedida { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
    }
}
