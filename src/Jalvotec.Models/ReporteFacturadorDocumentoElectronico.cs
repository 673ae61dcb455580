/*
 * Extends ReporteDocumentoElectronico with detail rows, starting as an empty list that is ready
 * for appends.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ReporteFacturadorDocumentoElectronico : ReporteDocumentoElectronico
    {
        public List<ReporteDocumentoElectronicoDetalleComprobantes> Comprobantes { get; set; } = new List<ReporteDocumentoElectronicoDetalleComprobantes>();
    }
}
