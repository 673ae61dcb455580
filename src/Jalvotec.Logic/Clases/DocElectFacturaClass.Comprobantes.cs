/*
 * Takes an invoice through its electronic-document steps. It builds the access key, writes the
 * invoice XML to disk and records that path in TbrutasXmls, then signs the XML with the company
 * user's active signing data. In the local test flow it copies the signed file to the authorized
 * folder, then loads that file, sets the status flags and authorization date, and produces the
 * RIDE PDF. Each step saves through the Context it is given. The steps must run in that order,
 * because each one reads the file or route row that the previous one left. The documentosReporte
 * dictionary hands authorized documents from ReporteGenerarFacturaOrdenFacturacion to
 * GeneracionRide.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ApoloData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using WebApiRest.Services;

namespace Jalvotec.Logic.Clases
{
    public partial class DocElectFacturaClass
    {
        // Documentos autorizados cuyo RIDE se genera, leídos con el contexto de la transacción en curso.
        private readonly Dictionary<long, DocumentoCabecera> documentosReporte = new Dictionary<long, DocumentoCabecera>();

        /// <summary>
        /// All parts are passed to Modulo11 as strings exactly as received, and only its
        /// ClaveAcceso is returned. Nothing here pads or validates them, and codigoNumerico travels
        /// as Digito8.
        /// </summary>
        public string ClaveAcceso(string fecha, string tipoComprobante, string rucEmpresa, string ambiente, string estab, string ptoEmi, string secuencial, string codigoNumerico)
        {
            // Modulo11 arma la serie como PtoEmision + Sucursal: establecimiento y punto de emisión, en ese orden.
            var modulo11 = Modulo11(new Modulo11DTO
            {
                Fecha = fecha,
                TipoComprobante = tipoComprobante,
                RucEmpresa = rucEmpresa,
                Ambiente = ambiente,
                PtoEmision = estab,
                Sucursal = ptoEmi,
                Secuencial = secuencial,
                Digito8 = codigoNumerico
            });
            return modulo11.ClaveAcceso;
        }

        /// <summary>
        /// A failure is not rethrown. It is logged and stored on the document, so callers learn of
        /// it only through DocXmlGenerado and MensajeErrorDocXmlGenerado. The save at the end runs
        /// in both cases.
        /// </summary>
        private async Task CrearXmlFact(Context context, long IdDocumentoCabecera, string Ambiente, long IdUsuario, string xmlClaveAcceso)
        {
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
            try
            {
                // Convert.ToInt32 throws OverflowException for ids above int.MaxValue. That
                // exception is caught below and stored as the error message.
                string xml = cFuncionesComprobantes.FacturaXml(IdDocumentoCabecera, Convert.ToInt32(IdUsuario), xmlClaveAcceso);
                // The file is named by the access key, so generating again for the same key
                // overwrites the earlier file.
                string ruta = "C:\\PruebasFacturacion\\documentosgenerados\\" + xmlClaveAcceso + ".xml";
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
                System.IO.File.WriteAllText(ruta, xml);

                int idComprobante = Convert.ToInt32(IdDocumentoCabecera);
                // An existing route row for the invoice is reused, otherwise one is added. Either
                // way RutaXml ends up pointing at the new file.
                var rutas = context.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == idComprobante)
                    ?? context.TbrutasXmls.Add(new TbrutasXml { FkComprobanteVenta = idComprobante });
                rutas.RutaXml = ruta;
                documento.pathDocXmlGenerado = ruta;
                documento.DocXmlGenerado = true;
                // Clearing the message means a successful retry removes the error left by an
                // earlier failed attempt.
                documento.MensajeErrorDocXmlGenerado = null;
                _logger.Info("XML generado de la factura " + documento.Secuencial + " en ambiente " + Ambiente);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                documento.DocXmlGenerado = false;
                documento.MensajeErrorDocXmlGenerado = ex.Message;
            }
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Exceptions are not caught here and reach the caller. The document is found only if its
        /// company has the given RUC. The signed output is named by the access key, the same path
        /// GuardarXMLAutorizado reads.
        /// </summary>
        private async Task GenerarDocumentoFirmado(Context context, long IdDocumentoCabecera, string xmlClaveAcceso, string rucEmpresa)
        {
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera && c.Empresa.Ruc == rucEmpresa);
            // The signature is looked up for the user who owns the document's company, not for
            // whoever triggered the step.
            long idUsuarioEmpresa = documento.Empresa.IdUsuario;
            var datosFirma = context.Tbdatosfacturacionelectronicas.FirstOrDefault(e => e.Activo && e.IdUsuario == idUsuarioEmpresa);
            if (datosFirma == null)
                throw new Exception("No se encontró la firma electrónica del usuario.");

            int idComprobante = Convert.ToInt32(IdDocumentoCabecera);
            // First throws if CrearXmlFact has not already added the route row for this invoice.
            var rutas = context.TbrutasXmls.First(r => r.FkComprobanteVenta == idComprobante);
            firma.FirmarXml(rutas.RutaXml, datosFirma.RutaFirma, datosFirma.ClaveFirma, "C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml");
            documento.MensajeErrorocFirmado = null;
            await context.SaveChangesAsync();
        }

        // Ambiente de pruebas local: el comprobante firmado queda autorizado sin consultar al SRI.
        private async Task GuardarXMLAutorizado(string xmlClaveAcceso)
        {
            // The timestamp is formatted with the current culture. DateTime.Parse in
            // ConsultaAutorizacionLocal also uses the current culture, so both must run under the
            // same settings when this value becomes fechaAutorizacion.
            cFuncionesComprobantes.xmlAutorizado("C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml",
                @"C:\PruebasFacturacion\documentosautorizados\" + xmlClaveAcceso + ".xml", "AUTORIZADO", xmlClaveAcceso, DateTime.Now.ToString());
        }

        /// <summary>
        /// Looks for the authorized file by the document's access key. If the file is missing, the
        /// document is marked not authorized and the method returns before any RIDE work. Otherwise
        /// the authorized state is saved first, so it persists even if RIDE generation fails
        /// afterwards.
        /// </summary>
        private async Task ConsultaAutorizacionLocal(Context context, AutorizacionDto autorizacion)
        {
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == autorizacion.Id);
            var rutas = context.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == autorizacion.Id);
            string rutaAutorizado = @"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml";
            if (!System.IO.File.Exists(rutaAutorizado))
            {
                documento.DocAutorizado = false;
                documento.MensajeErrorDocAutorizado = "No se encontró el comprobante autorizado.";
                await context.SaveChangesAsync();
                return;
            }

            var autorizado = XDocument.Load(rutaAutorizado).Root;
            documento.DocRecibido = true;
            documento.DocAutorizado = true;
            documento.pathDocAutorizado = rutaAutorizado;
            // Element returns null when the root has no fechaAutorizacion child, so such a file
            // makes .Value throw. That exception is not caught here.
            documento.FechaAutorizacion = DateTime.Parse(autorizado.Element("fechaAutorizacion").Value);
            documento.MensajeErrorDocAutorizado = null;
            rutas.RutaAutorizado = rutaAutorizado;
            await context.SaveChangesAsync();

            // Registers the document, read through this Context, so that GeneracionRide uses it
            // instead of opening a separate Context.
            ReporteGenerarFacturaOrdenFacturacion(context, documento.IdDocumentoCabecera, documento.Empresa.IdUsuario);
            var rideGenerado = await GeneracionRide(new PdfDTO { Id = autorizacion.Id, RucEmpresa = documento.Persona.Ruc });
            // When GeneracionRide returns null, the path becomes empty and both DocRide and
            // DocEnviar are false.
            documento.pathDocRide = rideGenerado?.RutaPDF ?? "";
            documento.DocRide = rideGenerado != null;
            documento.DocEnviar = rideGenerado != null;
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Any exception from the reception call becomes an ERROR response, so this method always
        /// returns a response.
        /// </summary>
        private async Task<RespuestaRecepcionSri> RecepcionComprobanteoffline(Context context, string xmlBase64, long IdDocumentoCabecera)
        {
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
            RespuestaRecepcionSri recepcion;
            try
            {
                recepcion = cFuncionesComprobantes.RecepcionComprobante(xmlBase64);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                recepcion = new RespuestaRecepcionSri { Estado = "ERROR", Mensaje = ex.Message };
            }
            // Only the exact state "RECIBIDA" counts as received. Any other state is stored as
            // "state: message", for example "ERROR: timeout".
            documento.DocRecibido = recepcion.Estado == "RECIBIDA";
            documento.MensajeErrorDocRecibido = documento.DocRecibido ? null : recepcion.Estado + ": " + recepcion.Mensaje;
            await context.SaveChangesAsync();
            return recepcion;
        }

        // Consulta la autorización de un comprobante que el SRI recibió.
        private async Task<bool> TareaGenerarDoc(Context context, string tarea, int IdDocumentoCabecera, AutorizacionDto autorizacion)
        {
            // The document is looked up by autorizacion.Id. The int IdDocumentoCabecera parameter
            // is only forwarded.
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == autorizacion.Id);
            // DocRecibido is set by RecepcionComprobanteoffline, so reception must have succeeded
            // before authorization is queried.
            if (documento == null || !documento.DocRecibido)
                return false;
            _logger.Info("Tarea " + tarea + ": autorización de la factura " + documento.Secuencial);
            return await AutorizacionComprobanteoffline(context, documento.ClaveAccesoXML, IdDocumentoCabecera, documento.ClaveAccesoXML, documento.Empresa.IdUsuario);
        }

        // Datos del RIDE de la factura, propia o cargada de una orden de facturación (la empresa receptora es el usuario).
        private void ReporteGenerarFacturaOrdenFacturacion(Context context, long IdDocumentoCabecera, long IdUsuario)
        {
            var usuarioEmpresa = context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            // Matches when the user's company is either the issuer or the receiver of the
            // document.
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera
                && (c.IdEmpresa == usuarioEmpresa.IdEmpresa || c.IdEmpresaReceptora == usuarioEmpresa.IdEmpresa));
            // Only authorized documents are kept. The indexer replaces an earlier entry for the
            // same id.
            if (documento != null && documento.DocAutorizado)
                documentosReporte[IdDocumentoCabecera] = documento;
        }

        /// <summary>
        /// Returns null when there is no authorized document or authorized path, or when any
        /// exception occurs (it is logged). Otherwise it returns the same DTO with RutaPDF set to a
        /// PDF named by the access key.
        /// </summary>
        private async Task<PdfDTO> GeneracionRide(PdfDTO pdfDTO)
        {
            try
            {
                DocumentoCabecera documento;
                if (!documentosReporte.TryGetValue(pdfDTO.Id, out documento))
                {
                    // This fallback is for ids that were never registered. The new Context is
                    // disposed right after the single query and only sees documents already stored
                    // as authorized.
                    using (var context = new Context())
                        documento = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == pdfDTO.Id && c.DocAutorizado);
                }
                if (documento == null || string.IsNullOrEmpty(documento.pathDocAutorizado))
                    return null;

                pdfDTO.RutaPDF = cGenerarRide.GenerarRideFactura(CFuncionesComprobantesElectronicos.RutaArchivo(documento.pathDocAutorizado),
                    "C:\\PruebasFacturacion\\pdf\\" + documento.ClaveAccesoXML + ".pdf");
                return pdfDTO;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return null;
            }
        }

        private object DeserializeFromXElement(XElement element, Type type)
        {
            // A new XmlSerializer is built for the requested type on every call. The caller must
            // cast the returned object, and the reader is disposed after deserializing.
            using (var lector = element.CreateReader())
                return new XmlSerializer(type).Deserialize(lector);
        }
    }
}
