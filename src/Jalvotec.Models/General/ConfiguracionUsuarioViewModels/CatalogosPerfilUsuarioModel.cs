/*
 * Catalog lists that feed the user profile form.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class CatalogosPerfilUsuarioModel
    {
        /// <summary>
        /// Only NumeroDecimales starts as an empty list; the other four lists stay null until they
        /// are set.
        /// </summary>
        public List<NumeroDecimalesModel> NumeroDecimales { get; set; } = new List<NumeroDecimalesModel>();
        public List<ProfesionModel> Profesiones { get; set; }
        public List<TipoContribuyenteRimpeModel> TiposContribuyenteRimpe { get; set; }
        public List<TipoExportadorModel> TiposExportador { get; set; }
        public List<TipoPersonaModel> TiposPersona { get; set; }
    }
}
