using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoTotalesRespuesta
    {
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public string SimboloIVA { get; set; }
        public string SubtotalIVA { get; set; }
        public string SubtotalItemsCeroIva { get; set; }
        public string SubtotalItemsIva { get; set; }
        public string SubtotalItemsIva5 { get; set; }
        public string SubtotalItemsIva8 { get; set; }
        public string SubtotalItemsMasIva { get; set; }
        public string SubtotalItemsMasIva5 { get; set; }
        public string SubtotalItemsMasIva8 { get; set; }
        public string SubtotalItemsNoGrabaIva { get; set; }
        public decimal TotalDescuento { get; set; }
        public string TotalDocumentoElectronico { get; set; }
    }
}
