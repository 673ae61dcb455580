/*
 * Entity for a point of sale of a company, optionally within an establishment, with a code, a
 * name, the owner user and audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class PuntoVenta
    {
        [Key]
        public long IdPuntoVenta { get; set; }
        public bool Activo { get; set; }
        public string Codigo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public long IdEmpresa { get; set; }
        /// <summary>
        /// Nullable, so a point of sale may have no establishment; the example always sets one.
        /// </summary>
        public long? IdEstablecimiento { get; set; }
        public long IdUsuario { get; set; }
        public string Nombre { get; set; }
        public string UsuarioCreacion { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string UsuarioModificacion { get; set; }
    }
}
