/*
 * Fills a document-sending request with the PDF bytes, file name, sequence number and, for
 * invoices, the recipient email, choosing the source by document type. The constructor creates the
 * invoice, liquidation and quotation clients and a data context, and GenerarDatos uses the first
 * two to fill the request in place.
 */
using System;
using Jalvotec.Models;
using ApoloData;
using Jalvotec.Logic.Cotizacion;
using Jalvotec.Models.General;
using Jalvotec.Models.General.EnvioDocumentosModel;
using Microsoft.AspNet.Identity;
using System.Web;

namespace Jalvotec.Logic
{
    public class EnvioDocumentosClient
    {
        private readonly DocumentosElectronicosClient documentosElectronicosClient;
        private readonly DocumentosLiquidacionesClient documentosLiquidacionesClient;
        private readonly CotizacionClient cotizacionClient;
        private ApoloData.Context _context;
        public EnvioDocumentosClient()
        {
            documentosElectronicosClient = new DocumentosElectronicosClient();
            documentosLiquidacionesClient = new DocumentosLiquidacionesClient();
            cotizacionClient = new CotizacionClient();
            _context = new ApoloData.Context();
        }
        /// <summary>
        /// Writes into the passed request and returns that same object, not a copy; callers see the
        /// changes even if they ignore the result.
        /// </summary>
        public EnviarDocumentoDocumentoModel GenerarDatos(EnviarDocumentoDocumentoModel peticion)
        {
            try
            {
                DescargarArchivoFacturaModel archivoFactura = new DescargarArchivoFacturaModel();
                switch (peticion.Tipo)
                {
                    case TiposDocumento.Factura:
                        // The download result supplies both the content (Datos) and the name
                        // (Ruta), so the file name follows the stored path.
                        archivoFactura = documentosElectronicosClient.DownloadFile(peticion.IdDocumento, "pdf");
                        DocumentoElectronicoModel datosFactura = documentosElectronicosClient.GetDatosDocumentElectronico(peticion.IdDocumento);
                        peticion.Archivo = archivoFactura.Datos;
                        peticion.NombreArchivo = archivoFactura.Ruta;
                        peticion.Secuencial = datosFactura.Secuencial;
                        // Only the invoice branch sets Correo; other types keep whatever email the
                        // caller supplied.
                        peticion.Correo = datosFactura.CorreoReceptor;
                        break;
                    // A null return means quotations can't be prepared here, so callers must check
                    // for null.
                    case TiposDocumento.Cotizacion:
                        return null;
                    case TiposDocumento.Liquidacion:
                        // This needs a live HttpContext with an authenticated user, and the user
                        // id must parse as a long.
                        archivoFactura = documentosLiquidacionesClient.DownloadFileLiquidacion(peticion.IdDocumento, "pdf", HttpContext.Current.User.Identity.GetUserId<long>());
                        DocumentoElectronicoLiquidacionModel datosLiquidacion = documentosLiquidacionesClient.GetDatosDocumentElectronico(peticion.IdDocumento);
                        peticion.Archivo = archivoFactura.Datos;
                        peticion.NombreArchivo = archivoFactura.Ruta;
                        peticion.Secuencial = datosLiquidacion.Secuencial;
                        break;
                    // These types fall through and come back with no file or sequence filled in.
                    case TiposDocumento.Anexo:
                        break;
                    case TiposDocumento.LetrasDeCambio:
                        break;
                    case TiposDocumento.NotaCredito:
                        break;
                    case TiposDocumento.NotaDebito:
                        break;
                }
                return peticion;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
