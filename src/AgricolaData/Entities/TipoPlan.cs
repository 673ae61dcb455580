/*
 * A row keyed by IdTipoPlan that pairs a decimal Valor with an int DuracionMeses; neither is
 * range-checked.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoPlan
    {
        [Key]
        public long IdTipoPlan { get; set; }
        public decimal Valor { get; set; }
        public int DuracionMeses { get; set; }
    }
}
