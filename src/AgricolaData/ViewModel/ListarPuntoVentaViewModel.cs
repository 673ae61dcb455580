/*
 * Wraps the PuntosVenta list, which stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarPuntoVentaViewModel
    {
        public List<ItemPuntoVentaViewModel> PuntosVenta { get; set; }
    }
}
