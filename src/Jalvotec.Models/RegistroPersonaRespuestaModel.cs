/*
 * Result of a person registration with id and name; Exitoso starts true until set false.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class RegistroPersonaRespuestaModel
    {
        public bool Exitoso { get; set; } = true;
        public long? IdPersona { get; set; }
        public string Mensaje { get; set; }
        public string NombrePersona { get; set; }
    }
}
