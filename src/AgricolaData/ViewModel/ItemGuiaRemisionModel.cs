using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemGuiaRemisionModel
    {
        public decimal Cantidad { get; set; }
        public long IdDetalleGuiRemision { get; set; }
        public long IdDocumentoaGuiRemisionCabecera { get; set; }
        public long? IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public decimal Precio { get; set; }
        public decimal SubTotal { get; set; }
    }
}
