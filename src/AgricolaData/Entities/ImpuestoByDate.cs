/*
 * Entity that assigns a tax to a product over a date range through IdImpuesto and IdProducto. It
 * also records who registered or deleted the row.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ImpuestoByDate
    {
        [Key]
        public long IdImpuestoByDate { get; set; }
        public bool Activo { get; set; }
        /// <summary>
        /// Both bounds are nullable, so a row may leave its start or end open; checks against a
        /// date must handle null.
        /// </summary>
        public DateTime? FechaFin { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaRegistro { get; set; }
        public long? IdImpuesto { get; set; }
        public long? IdProducto { get; set; }
        public string UsuarioRegistro { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public virtual Impuesto Impuesto { get; set; }
    }
}
