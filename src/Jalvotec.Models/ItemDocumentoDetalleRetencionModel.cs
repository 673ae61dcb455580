/*
 * One retention line: taxable base, chosen retention type and code with their descriptions, the
 * applied percentage and the retained amount, plus a Codigos list of CodigoRetencionModel entries.
 */
using System;
using System.Collections.Generic;
using Jalvotec.Models.General;

namespace Jalvotec.Models
{
    public class ItemDocumentoDetalleRetencionModel
    {
        public decimal BaseImponible { get; set; }
        public string CodigoRetencion { get; set; }
        public List<CodigoRetencionModel> Codigos { get; set; }
        public string DescripcionCodigo { get; set; }
        public long IdCodigoRetencion { get; set; }
        public long IdDocumentoRetencion { get; set; }
        public long IdTipoRetencion { get; set; }
        public string NombreProducto { get; set; }
        public string NombreTipoRetencion { get; set; }
        /// <summary>
        /// PorcentajeSeleccionado and TotalRetenido are stored values; nothing here derives one
        /// from BaseImponible.
        /// </summary>
        public decimal PorcentajeSeleccionado { get; set; }
        public string TipoSeleccion { get; set; }
        public decimal TotalRetenido { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// The line's own id is nullable, while its parent IdDocumentoRetencion is not.
        /// </summary>
        public long? IdDocumentoDetalleRetencion { get; set; }
        public string Comprobante { get; set; }
    }
}
