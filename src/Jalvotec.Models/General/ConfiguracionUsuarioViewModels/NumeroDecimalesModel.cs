/*
 * Decimal-places option: the integer count plus a string code for it.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class NumeroDecimalesModel
    {
        public int NumDecimales { get; set; }
        public string codNumDecimales { get; set; }
    }
}
