/*
 * Holds one row keyed by IdTransportista and scoped to an IdEmpresa. It carries identification,
 * plate and contact strings plus creation, modification and deletion audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Transportista
    {
        [Key]
        public long IdTransportista { get; set; }
        public bool Activo { get; set; }
        public string Correo { get; set; }
        public DateTime FechaCreacion { get; set; }
        /// <summary>
        /// Nullable, unlike FechaCreacion, so a row can exist with no deletion or modification
        /// stamp. These dates pair with the UsuarioEliminacion and UsuarioModificacion strings
        /// below.
        /// </summary>
        public DateTime? FechaEliminacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public long IdEmpresa { get; set; }
        /// <summary>
        /// Nullable, so a row need not reference an identification type even when Identificacion
        /// holds a value.
        /// </summary>
        public long? IdTipoIdentificacion { get; set; }
        public string Identificacion { get; set; }
        public string Matricula { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public string UsuarioModificacion { get; set; }
    }
}
