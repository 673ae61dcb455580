/*
 * Holds one stored row that links an int FkComprobanteVenta value to three path strings. [Key]
 * marks IdTbrutasXml as its primary key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TbrutasXml
    {
        [Key]
        public long IdTbrutasXml { get; set; }
        public int FkComprobanteVenta { get; set; }
        public string RutaXml { get; set; }
        public string RutaFirmado { get; set; }
        public string RutaAutorizado { get; set; }
    }
}
