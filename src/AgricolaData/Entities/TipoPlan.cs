using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoPlan
    {
        [Key]
        public long IdTipoPlan { get; set; }
    }
}
