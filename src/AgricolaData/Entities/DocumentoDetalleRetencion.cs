/*
 * Entity for one retention line: the tax base, the percentage entered and the total retained for
 * one CodigoRetencion. It is tied to its retention header by IdDocumentoCabeceraRetencion and
 * carries audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoDetalleRetencion
    {
        [Key]
        public long IdDocumentoDetalleRetencion { get; set; }
        public bool Activo { get; set; }
        public decimal BaseImponible { get; set; }
        public virtual CodigoRetencion CodigoRetencion { get; set; }
        public string DetalleDocumento { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        /// <summary>
        /// Non-nullable, so every line names a retention code.
        /// </summary>
        public long IdCodigoRetencion { get; set; }
        public long IdDocumentoCabeceraRetencion { get; set; }
        public long? IdUnidadMedida { get; set; }
        public decimal PorcentajeRetencionIngresado { get; set; }
        public decimal TotalRetencion { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public string UsuarioEliminacion { get; set; }
    }
}
