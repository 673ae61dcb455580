/*
 * A row keyed by IdTipoIdentificacion with an Activo flag and a Descripcion string; no validation
 * is applied.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoIdentificacion
    {
        [Key]
        public long IdTipoIdentificacion { get; set; }
        public bool Activo { get; set; }
        public string Descripcion { get; set; }
    }
}
