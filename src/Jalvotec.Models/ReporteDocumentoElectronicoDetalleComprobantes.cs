/*
 * One report detail row whose amounts are all preformatted strings, so formatting happens before
 * they reach the report and no arithmetic is done here.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ReporteDocumentoElectronicoDetalleComprobantes
    {
        public string Cantidad { get; set; }
        public string Descuento { get; set; }
        public string PorcentajeDescuento { get; set; }
        public string PrecioUnitario { get; set; }
        public string Total { get; set; }
        public string ValorIva0 { get; set; }
        public string ValorIva12 { get; set; }
    }
}
