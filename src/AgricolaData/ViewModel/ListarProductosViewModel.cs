/*
 * Pairs a product list with a NumDecimales count. The list starts null and the count starts at 0.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarProductosViewModel
    {
        public int NumDecimales { get; set; }
        public List<ItemProductoViewModel> Productos { get; set; }
    }
}
