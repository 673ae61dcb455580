using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarUsuarioEmpresaViewModel
    {
        public string Empresas { get; set; }
    }
}
