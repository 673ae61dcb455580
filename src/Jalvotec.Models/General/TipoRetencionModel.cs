/*
 * Retention type entry that CodigoRetencionModel refers to by IdTipoRetencion.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class TipoRetencionModel
    {
        public long IdTipoRetencion { get; set; }
        public string Tipo { get; set; }
    }
}
