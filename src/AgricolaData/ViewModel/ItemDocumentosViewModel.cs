/*
 * A flat view model for one document row. It combines header amounts, establishment and
 * point-of-sale codes, addresses, party and payment names, and nullable foreign ids. It has no
 * behavior, and every field is filled by whoever builds the row.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemDocumentosViewModel
    {
        public string ClaveAccesoXML { get; set; }
        public string CodigoEstablecimiento { get; set; }
        public string CodigoPuntoVenta { get; set; }
        /// <summary>
        /// The four decimal amounts are independent. Nothing here checks that ComprobantevTotal
        /// equals the subtotals plus ComprobantevIvatotal, and each defaults to 0 when unset.
        /// </summary>
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public string DireccionMatriz { get; set; }
        public string DireccionSucursal { get; set; }
        /// <summary>
        /// FechaEmision is a nullable DateTime, while FechaEmision2 is a string carried beside it.
        /// Nothing here keeps the two in sync.
        /// </summary>
        public DateTime? FechaEmision { get; set; }
        public string FechaEmision2 { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public long IdDocumentoCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public string NombreEmpresa { get; set; }
        public string NombreFormaPago { get; set; }
        public string NombrePersona { get; set; }
        /// <summary>
        /// NumDocumento and Secuencial are both strings, so any leading zeros are kept as given.
        /// </summary>
        public string NumDocumento { get; set; }
        public string Secuencial { get; set; }
    }
}
