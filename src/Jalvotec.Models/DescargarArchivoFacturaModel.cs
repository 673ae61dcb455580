/*
 * Pairs raw file bytes in Datos with a Ruta path string.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DescargarArchivoFacturaModel
    {
        public byte[] Datos { get; set; }
        public string Ruta { get; set; }
    }
}
