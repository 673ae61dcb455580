/*
 * RIMPE taxpayer type catalog entry, holding a code, a description and a nullable id.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class TipoContribuyenteRimpeModel
    {
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public long? IdTipoContribuyenteRimpe { get; set; }
    }
}
