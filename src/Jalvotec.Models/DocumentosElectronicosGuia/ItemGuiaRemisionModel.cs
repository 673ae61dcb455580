/*
 * One guide line with a decimal Cantidad, while Precio and SubTotal are strings, so arithmetic on
 * them needs parsing first. IdDocumentoaGuiRemisionCabecera links the line to its
 * GuiaRemisionModel.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosGuia
{
    public class ItemGuiaRemisionModel
    {
        public decimal Cantidad { get; set; }
        public long IdDetalleGuiRemision { get; set; }
        public long IdDocumentoaGuiRemisionCabecera { get; set; }
        public long IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public string Precio { get; set; }
        public string SubTotal { get; set; }
    }
}
