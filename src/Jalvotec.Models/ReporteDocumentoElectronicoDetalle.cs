using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ReporteDocumentoElectronicoDetalle
    {
        public decimal Cantidad { get; set; }
        public string CodAuxiliar { get; set; }
        public string CodPrincipal { get; set; }
        public string Descripcion { get; set; }
        public decimal Descuento { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Total { get; set; }
        public decimal ValorIva0 { get; set; }
        public decimal ValorIva12 { get; set; }
    }
}
