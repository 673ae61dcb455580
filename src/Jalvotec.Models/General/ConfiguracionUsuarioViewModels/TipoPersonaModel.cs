/*
 * Person type catalog entry; unlike the sibling catalogs, its id is not nullable.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class TipoPersonaModel
    {
        public string Codigo { get; set; }
        public long IdTipoPersona { get; set; }
        public string Nombre { get; set; }
    }
}
