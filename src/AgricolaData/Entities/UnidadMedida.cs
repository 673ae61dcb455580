/*
 * A row keyed by IdUnidadMedida with a name, a code and an Activo flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class UnidadMedida
    {
        [Key]
        public long IdUnidadMedida { get; set; }
        public bool Activo { get; set; }
        public string Nombre { get; set; }
        public string Codigo { get; set; }
        /// <summary>
        /// Nullable, so a row can exist with no owning IdEmpresa.
        /// </summary>
        public long? IdEmpresa { get; set; }
    }
}
