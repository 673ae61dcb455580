/*
 * Entity for a plan held by a user for a company. It records the plan type, price, start and end
 * dates, a validity count and the number of documents issued under it, with audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class PlanesxUsuarios
    {
        [Key]
        public long IdPlanesxUsuarios { get; set; }
        public bool Activo { get; set; }
        /// <summary>
        /// A counter stored on the plan row itself, so whatever issues documents must update it.
        /// </summary>
        public int CantidadDocumentosEmitidos { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaFinalPlan { get; set; }
        public DateTime FechaInicialPlan { get; set; }
        public long IdEmpresa { get; set; }
        public long IdTipoPlan { get; set; }
        public long IdUsuario { get; set; }
        public string UsuarioCreacion { get; set; }
        public decimal Valor { get; set; }
        public int VigenciaPlan { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string UsuarioModificacion { get; set; }
    }
}
