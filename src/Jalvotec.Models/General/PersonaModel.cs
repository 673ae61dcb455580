/*
 * Minimal person reference: owning company id, person id and RUC, with nullable ids.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class PersonaModel
    {
        public long? IdEmpresa { get; set; }
        public long? IdPersona { get; set; }
        public string Ruc { get; set; }
    }
}
