/*
 * Wraps a list of PerfilUsuarioViewModel entries under Empresas; the list starts null.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class ListarUsuarioEmpresaViewModel
    {
        public List<PerfilUsuarioViewModel> Empresas { get; set; }
    }
}
