/*
 * A transfer model for one quotation header. It holds amounts per tax bucket, party, establishment
 * and payment ids, status flags and the line items. Items starts as an empty list, so callers can
 * add lines without a null check. Nothing here recomputes totals from Items; every amount is
 * whatever the caller assigns.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class CotizacionModel
    {
        public string CodVendedor { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        /// <summary>
        /// The 5 and 8 buckets are nullable, while the base subtotal, zero subtotal and tax total
        /// are not. A document with no such rates can therefore leave these null instead of 0.
        /// </summary>
        public decimal? ComprobantevIvatotal5 { get; set; }
        public decimal? ComprobantevIvatotal8 { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal5 { get; set; }
        public decimal? ComprobantevSubtotal8 { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public int DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// Exitoso here defaults to false, unlike ModeloBaseRespuesta, where it starts as true.
        /// </summary>
        public bool Exitoso { get; set; }
        public DateTime? FechaEmision { get; set; }
        public DateTime FechaRegistro { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long IdProformaCabecera { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public List<ItemCotizacionCabeceraModel> Items { get; set; } = new List<ItemCotizacionCabeceraModel>();
        public string Mensaje { get; set; }
        public string NombrePersona { get; set; }
        public string NumDocumento { get; set; }
        public decimal PorcentajeDescuento { get; set; }
        public string Secuencial { get; set; }
        public string TipoDocumento { get; set; }
        public decimal TotalDescuento { get; set; }
        /// <summary>
        /// DocAutorizado is nullable and so allows an unset state, while DocAnulado and DocCobrado
        /// default to false.
        /// </summary>
        public bool? DocAutorizado { get; set; }
        public bool DocAnulado { get; set; }
        public bool DocCobrado { get; set; }
    }
}
