/*
 * Wraps one list property, lowercase lista, which is left null until assigned.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarCamposAdicionalesViewModel
    {
        public List<ItemCamposAdicionalesViewModel> lista { get; set; }
    }
}
