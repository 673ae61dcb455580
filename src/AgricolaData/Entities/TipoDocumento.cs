/*
 * Holds one stored row keyed by IdTipoDocumento. It has an Activo flag, a code and a name, a
 * DocumentoSri flag, the owning IdEmpresa and creation audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoDocumento
    {
        [Key]
        public long IdTipoDocumento { get; set; }
        public bool Activo { get; set; }
        public string Codigo { get; set; }
        public bool DocumentoSri { get; set; }
        public DateTime FechaCreacion { get; set; }
        public long IdEmpresa { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// A plain int with no bounds; nothing in this class increments it or checks it.
        /// </summary>
        public int SecuenciaDocumento { get; set; }
        public string UsuarioCreacion { get; set; }
    }
}
