using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoExportador
    {
        [Key]
        public long IdTipoExportador { get; set; }
        public bool Activo { get; set; }
    }
}
