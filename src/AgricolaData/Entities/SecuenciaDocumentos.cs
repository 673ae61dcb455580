/*
 * Entity holding a document counter for a company, optionally narrowed by establishment, point of
 * sale and document type.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class SecuenciaDocumentos
    {
        [Key]
        public long IdSecuenciaDocumento { get; set; }
        public bool Activo { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        /// <summary>
        /// The counter value; the example seeds it with 1.
        /// </summary>
        public int SecuenciaDocumento { get; set; }
    }
}
