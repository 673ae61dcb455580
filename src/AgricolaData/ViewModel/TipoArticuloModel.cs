/*
 * A projection of TipoArticulo without its Activo flag: the id, CodigoArticulo and Nombre.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class TipoArticuloModel
    {
        public string CodigoArticulo { get; set; }
        public long IdTipoArticulo { get; set; }
        public string Nombre { get; set; }
    }
}
