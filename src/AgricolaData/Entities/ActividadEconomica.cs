/*
 * Entity for a catalog row keyed by IdActividadEconomica, holding a code and a name with an Activo
 * flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ActividadEconomica
    {
        [Key]
        public long IdActividadEconomica { get; set; }
        public bool Activo { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
    }
}
