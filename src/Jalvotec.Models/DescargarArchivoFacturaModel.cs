using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DescargarArchivoFacturaModel
    {
        public string Datos { get; set; }
        public string Ruta { get; set; }
    }
}
