/*
 * Wraps the Guias list, which is null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosGuia
{
    public class ListarGuiasRemisionModel
    {
        public List<GuiaRemisionModel> Guias { get; set; }
    }
}
