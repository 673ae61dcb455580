using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class EnviarDocumentoDocumentoModel
    {
        public string Archivo { get; set; }
        public string Correo { get; set; }
        public long IdDocumento { get; set; }
        public string NombreArchivo { get; set; }
        public string Secuencial { get; set; }
        public string Tipo { get; set; }
    }
}
