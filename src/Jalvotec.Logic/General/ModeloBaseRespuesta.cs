/*
 * A base response shape. Exitoso starts as true, so a caller must set it to false to report a
 * failure.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Logic.General
{
    public class ModeloBaseRespuesta
    {
        public bool Exitoso { get; set; } = true;
        public long? IdUsuario { get; set; }
        public string Mensaje { get; set; }
    }
}
