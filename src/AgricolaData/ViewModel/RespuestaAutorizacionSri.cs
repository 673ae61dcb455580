/*
 * Wraps a single RespuestaAutorizacion string, with no parsing or status fields.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class RespuestaAutorizacionSri
    {
        public string RespuestaAutorizacion { get; set; }
    }
}
