/*
 * The result of a per-line subtotal calculation. It is split into taxed amounts at the base, 5 and
 * 8 rates, plus zero-rate, not-subject and line-discount amounts, with string labels for the tax
 * applied. Exitoso starts as true, and every decimal defaults to 0.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoSubtotalesRespuesta
    {
        public bool Exitoso { get; set; } = true;
        public string ImpuestoAplica { get; set; }
        public string Mensaje { get; set; }
        public decimal SubtotalItem { get; set; }
        public decimal SubtotalItemIva { get; set; }
        public decimal SubtotalItemIva5 { get; set; }
        public decimal SubtotalItemIva8 { get; set; }
        public decimal SubtotalIva5 { get; set; }
        public decimal SubtotalIva8 { get; set; }
        public decimal SubtotalNoObjetoIva { get; set; }
        public decimal SubtotalSinIva { get; set; }
        public string TipoImpuesto { get; set; }
        public decimal TotalDescuentoItem { get; set; }
    }
}
