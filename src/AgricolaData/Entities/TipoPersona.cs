/*
 * A row keyed by IdTipoPersona that holds an Activo flag, a Nombre and a Codigo string, with no
 * behavior.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoPersona
    {
        [Key]
        public long IdTipoPersona { get; set; }
        public bool Activo { get; set; }
        public string Nombre { get; set; }
        public string Codigo { get; set; }
    }
}
