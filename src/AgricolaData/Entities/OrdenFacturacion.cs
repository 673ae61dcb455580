/*
 * Entity row pairing an order id with a required FechaMaximaFacturacion date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class OrdenFacturacion
    {
        [Key]
        public long IdOrdenFacturacion { get; set; }
        public DateTime FechaMaximaFacturacion { get; set; }
    }
}
