/*
 * One allowed percentage for a retention code, linked by IdCodigoRetencion; EsValorMaximo flags a
 * percentage as a maximum.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class PorcentajeCodigoRetencionModel
    {
        public bool EsValorMaximo { get; set; }
        public long IdCodigoRetencion { get; set; }
        public long IdPorcentajeCodigoRetencion { get; set; }
        public decimal Porcentaje { get; set; }
    }
}
