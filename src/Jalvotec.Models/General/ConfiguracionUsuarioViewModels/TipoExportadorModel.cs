/*
 * Exporter type catalog entry with code, name and a nullable id that PerfilUsuarioModel
 * references.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class TipoExportadorModel
    {
        public string Codigo { get; set; }
        public long? IdTipoExportador { get; set; }
        public string Nombre { get; set; }
    }
}
