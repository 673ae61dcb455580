/*
 * Holds one row keyed by IdUsuariosxEmpresa that links an IdUsuario to an IdEmpresa, and
 * optionally to one IdEstablecimiento, with creation audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class UsuariosxEmpresa
    {
        [Key]
        public long IdUsuariosxEmpresa { get; set; }
        public bool Activo { get; set; }
        /// <summary>
        /// Declared virtual, which lets an ORM supply a lazily loaded proxy for the related Empresa
        /// beside the raw IdEmpresa value.
        /// </summary>
        public virtual Empresa Empresa { get; set; }
        public DateTime FechaCreacion { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long IdUsuario { get; set; }
        public string UsuarioCreacion { get; set; }
        /// <summary>
        /// A nullable bool, so it has three states: true, false or unset.
        /// </summary>
        public bool? TodosEstablecimientos { get; set; }
    }
}
