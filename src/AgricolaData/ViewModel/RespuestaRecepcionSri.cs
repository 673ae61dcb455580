/*
 * Holds an Estado string and a Mensaje string; neither value is constrained.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class RespuestaRecepcionSri
    {

        public string Estado { get; set; }
        public string Mensaje { get; set; }
    }
}
