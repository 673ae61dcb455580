/*
 * Entity for a retention code: a code and description tied to one TipoRetencion through
 * IdTipoRetencion, with its percentage rows in PorcentajesCodigoRetencion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class CodigoRetencion
    {
        [Key]
        public long IdCodigoRetencion { get; set; }
        public bool Activo { get; set; }
        public string DescripcionRetencion { get; set; }
        public DateTime FechaCreacion { get; set; }
        /// <summary>
        /// The PorcentajeCodigoRetencion rows whose IdCodigoRetencion equals this row's key.
        /// </summary>
        public virtual ICollection<PorcentajeCodigoRetencion> PorcentajesCodigoRetencion { get; set; }
        public virtual TipoRetencion TipoRetencion { get; set; }
        public long IdTipoRetencion { get; set; }
        public string Codigo { get; set; }
    }
}
