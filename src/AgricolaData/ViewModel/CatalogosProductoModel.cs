/*
 * Bundles three lists of lookup models. None of them is initialized, so each stays null until a
 * caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class CatalogosProductoModel
    {
        public List<TipoArticuloModel> TiposArticulos { get; set; }
        public List<TipoImpuestoModel> TiposImpuestos { get; set; }
        public List<UnidadMedidaModel> UnidadesMedida { get; set; }
    }
}
