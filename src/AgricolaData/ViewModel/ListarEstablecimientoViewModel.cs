/*
 * Wraps the Establecimiento list, which stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarEstablecimientoViewModel
    {
        public List<ItemEstablecimientoViewModel> Establecimiento { get; set; }
    }
}
