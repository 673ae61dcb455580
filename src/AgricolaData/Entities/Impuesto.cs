/*
 * Entity for a tax: a code, a name and an optional rate in Tarifa, with an Activo flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Impuesto
    {
        [Key]
        public long IdImpuesto { get; set; }
        public bool Activo { get; set; }
        public string Nombre { get; set; }
        public decimal? Tarifa { get; set; }
        public string Codigo { get; set; }
    }
}
