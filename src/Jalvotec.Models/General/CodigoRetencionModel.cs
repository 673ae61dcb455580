/*
 * Retention code entry; IdTipoRetencion links it to a TipoRetencionModel, and it carries separate
 * descriptions for the retention and its total.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class CodigoRetencionModel
    {
        public string Codigo { get; set; }
        public string DescripcionRetencion { get; set; }
        public string DescripcionTotal { get; set; }
        public long IdCodigoRetencion { get; set; }
        public long IdTipoRetencion { get; set; }
    }
}
