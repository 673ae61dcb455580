using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class CatalogosApiModel
    {
        public string CodigosRetencion { get; set; }
        public string DocumentosFacturaRelacionados { get; set; }
        public string DocumentosLiquidacionesRelacionados { get; set; }
        public string Establecimientos { get; set; }
        public string EstablecimientosDestino { get; set; }
        public string FormasPago { get; set; }
        public string Impuestos { get; set; }
        public string Personas { get; set; }
        public string Productos { get; set; }
        public string PuntosVenta { get; set; }
        public string TiposDocumentoObjeto { get; set; }
        public string TiposEmision { get; set; }
        public string TiposRetencion { get; set; }
        public string Transportistas { get; set; }
    }
}
