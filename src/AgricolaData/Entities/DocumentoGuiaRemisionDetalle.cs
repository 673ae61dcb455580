/*
 * Entity for one line of a GuiaRemision document: a quantity and description of a product, tied to
 * its header by the required IdDocumentoGuiaRemisionCabecera, with audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoGuiaRemisionDetalle
    {
        [Key]
        public long IdDocumentoGuiaRemisionDetalle { get; set; }
        public bool Activo { get; set; }
        public decimal Cantidad { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public long IdDocumentoGuiaRemisionCabecera { get; set; }
        /// <summary>
        /// Nullable, so a line can be described by text alone, with no Producto.
        /// </summary>
        public long? IdProducto { get; set; }
        public long? IdUnidadMedida { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public string Descripcion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public virtual Producto Producto { get; set; }
    }
}
