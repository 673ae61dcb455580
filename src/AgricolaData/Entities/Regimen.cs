/*
 * Entity for a regime catalog row: a description with an Activo flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Regimen
    {
        [Key]
        public long IdRegimen { get; set; }
        public bool Activo { get; set; }
        public string Descripcion { get; set; }
    }
}
