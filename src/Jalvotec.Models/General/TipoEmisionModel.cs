/*
 * Emission type entry: a non-nullable id and its type text.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class TipoEmisionModel
    {
        public long IdTipoEmision { get; set; }
        public string Tipo { get; set; }
    }
}
