/*
 * Response carrying a retention percentage and a CalculoSiHayBase string, on top of
 * ModeloBaseRespuesta.
 */
using System;
using System.Collections.Generic;
using Jalvotec.Logic.General;

namespace Jalvotec.Models
{
    public class PeticionPorcentajeCodigoModel : ModeloBaseRespuesta
    {
        public string CalculoSiHayBase { get; set; }
        public decimal Porcentaje { get; set; }
    }
}
