using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class PeticionPorcentajeCodigoModel
    {
        public bool CalculoSiHayBase { get; set; }
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public decimal Porcentaje { get; set; }
    }
}
