/*
 * A row keyed by IdTipoRetencion with an Activo flag and a Tipo string; it has no logic.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoRetencion
    {
        [Key]
        public long IdTipoRetencion { get; set; }
        public bool Activo { get; set; }
        public string Tipo { get; set; }
    }
}
