using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class DocumentoElectronicoFacturadorModel
    {
        public string ClaveAccesoXML { get; set; }
        public string CodVendedor { get; set; }
        public string CodigoEstablecimiento { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public int DiasCredito { get; set; }
        public string Establecimiento { get; set; }
        public bool Exitoso { get; set; }
        public DateTime? FechaEmision { get; set; }
        public DateTime FechaEmisionDocumentoObjetoRetencio { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public string IDProvReembolso { get; set; }
        public long IdDocumentoCabecera { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long IdTipoTipoPersona { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        public string InformacionAdicional_1 { get; set; }
        public string InformacionAdicional_10 { get; set; }
        public string InformacionAdicional_2 { get; set; }
        public string InformacionAdicional_3 { get; set; }
        public string InformacionAdicional_4 { get; set; }
        public string InformacionAdicional_5 { get; set; }
        public string InformacionAdicional_6 { get; set; }
        public string InformacionAdicional_7 { get; set; }
        public string InformacionAdicional_8 { get; set; }
        public string InformacionAdicional_9 { get; set; }
        public string Items { get; set; }
        public string Items2 { get; set; }
        public string Mensaje { get; set; }
        public string NumAutorizacionDOcumentoObjetoRetencion { get; set; }
        public string NumDocumento { get; set; }
        public string NumSecuencialDocObjetoRetencion { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string PuntoEmision { get; set; }
        public decimal TotalDescuento { get; set; }
    }
}
