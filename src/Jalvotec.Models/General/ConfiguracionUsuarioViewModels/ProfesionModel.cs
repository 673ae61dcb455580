/*
 * Profession catalog entry: code and name, with a nullable link to an economic activity id.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class ProfesionModel
    {
        public string Codigo { get; set; }
        public long? IdActividadEconomica { get; set; }
        public string Nombre { get; set; }
    }
}
