/*
 * Entity for one percentage of a CodigoRetencion, optionally limited to the dates from AplicaDesde
 * to AplicaHasta. EsValorMaximo marks whether it is a maximum.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class PorcentajeCodigoRetencion
    {
        [Key]
        public long IdPorcentajeCodigoRetencion { get; set; }
        public bool Activo { get; set; }
        public long IdCodigoRetencion { get; set; }
        public bool EsValorMaximo { get; set; }
        public decimal Porcentaje { get; set; }
        /// <summary>
        /// Both bounds are nullable, so a percentage may apply with an open start or end.
        /// </summary>
        public DateTime? AplicaDesde { get; set; }
        public DateTime? AplicaHasta { get; set; }
    }
}
