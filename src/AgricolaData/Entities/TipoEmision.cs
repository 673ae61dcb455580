/*
 * A two-field row keyed by IdTipoEmision: an Activo flag and a free-text Tipo string.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoEmision
    {
        [Key]
        public long IdTipoEmision { get; set; }
        public bool Activo { get; set; }
        public string Tipo { get; set; }
    }
}
