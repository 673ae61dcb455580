using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class FormaPago
    {
        [Key]
        public long IdFormaPago { get; set; }
        public bool Activo { get; set; }
    }
}
