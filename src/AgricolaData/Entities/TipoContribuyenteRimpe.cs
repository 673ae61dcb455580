using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoContribuyenteRimpe
    {
        [Key]
        public long IdTipoContribuyenteRimpe { get; set; }
        public bool Activo { get; set; }
        public string Descripcion { get; set; }
    }
}
