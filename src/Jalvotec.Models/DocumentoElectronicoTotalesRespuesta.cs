/*
 * Document-wide totals split by tax bucket, with amounts before and after tax for the base, 5 and
 * 8 rates. It also has zero-rate, not-subject, discount and grand-total amounts. Exitoso starts as
 * true. SimboloIVA and SubtotalIVA are strings, so a label such as an SRI constant like 12% can be
 * stored directly.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoTotalesRespuesta
    {
        public bool Exitoso { get; set; } = true;
        public string Mensaje { get; set; }
        public string SimboloIVA { get; set; }
        public string SubtotalIVA { get; set; }
        public decimal SubtotalItemsCeroIva { get; set; }
        public decimal SubtotalItemsIva { get; set; }
        public decimal SubtotalItemsMasIva { get; set; }
        public decimal SubtotalItemsIva5 { get; set; }
        public decimal SubtotalItemsIva8 { get; set; }
        public decimal SubtotalItemsMasIva5 { get; set; }
        public decimal SubtotalItemsMasIva8 { get; set; }
        public decimal SubtotalItemsNoGrabaIva { get; set; }
        public decimal TotalDescuento { get; set; }
        public decimal TotalDocumentoElectronico { get; set; }
    }
}
