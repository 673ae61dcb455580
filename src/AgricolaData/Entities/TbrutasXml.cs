using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TbrutasXml
    {
        [Key]
        public long IdTbrutasXml { get; set; }
        public string FkComprobanteVenta { get; set; }
    }
}
