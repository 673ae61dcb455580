/*
 * Sends invoices for electronic authorization, records the result on the DocumentoCabecera row and
 * builds access keys with a check digit. EnviarFacturaSri generates the invoice XML and hands the
 * sending to the helper in cFuncionesComprobantes. AutorizacionPrueba and
 * AutorizacionComprobanteoffline query the authorization state for a stored access key. When the
 * state is "AUTORIZADO" they write the authorized XML into a fixed folder and set the header's
 * flags and paths, and otherwise they store an error message. Both need a header with an access
 * key and a TbrutasXmls row holding the signed file's path (RutaFirmado). Modulo11 builds an
 * access key from its parts and appends a mod-11 check digit.
 */
#region USINGS
using ApoloData;
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Mvc;
using NLog;
using AgricolaData.ViewModel;
using AgricolaData.Entities;
using System.Xml.Linq;
using System.Web;
using System.Data.Entity;
using WebApiRest.Services;
#endregion
namespace Jalvotec.Logic.Clases
{
    public partial class DocElectFacturaClass : Controller
    {
        /// <summary>
        /// Helper used by the three sending and authorization methods to generate the invoice XML,
        /// send it, query its authorization and write the authorized XML.
        /// </summary>
        private readonly CFuncionesComprobantesElectronicos cFuncionesComprobantes;
        private DocumentosElectronicosClient documentosElectronicosClient;
        private readonly CGenerarRide cGenerarRide;
        WebApiRest.Services.PassStoreKS.Signer firma = new WebApiRest.Services.PassStoreKS.Signer();
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        public DocElectFacturaClass()
        {
            this.documentosElectronicosClient = new DocumentosElectronicosClient();
            this.cFuncionesComprobantes = new CFuncionesComprobantesElectronicos();
            this.cGenerarRide = new WebApiRest.Services.CGenerarRide();
        }
        /// <summary>
        /// Generates the invoice XML for the header, then delegates sending with "V" and "FACTURA"
        /// and returns the helper's dictionary unchanged. Convert.ToInt32 throws OverflowException
        /// if IdUsuario exceeds the int range.
        /// </summary>
        public async Task<Dictionary<bool, string>> EnviarFacturaSri(long IdDocumentoCabecera, long IdUsuario)
        {
            Context context = new Context();
            var docCabecera = context.DocumentoCabecera.Where(d => d.IdDocumentoCabecera == IdDocumentoCabecera).FirstOrDefault();

            //comprobante electronico con informacion temporal
            string xmlComprobanteFactura = cFuncionesComprobantes.FacturaXml(IdDocumentoCabecera, Convert.ToInt32(IdUsuario), "");

            // The same context is handed over, so the helper works on the entities loaded here.
            Dictionary<bool, string> respuestaMensaje = await cFuncionesComprobantes.enviarDocumentosElectronicosPrueba(context, IdDocumentoCabecera, IdUsuario, "V", "FACTURA");

            return respuestaMensaje;
        }
        /// <summary>
        /// Everything runs in one transaction on a private context. Null is returned, with nothing
        /// saved, when the header or its TbrutasXmls row is missing. Otherwise the result wraps the
        /// authorization state, or the exception message if any step throws.
        /// </summary>
        public async Task<RespuestaAutorizacionSri> AutorizacionPrueba(AutorizacionDto autorizacionDto)
        {

            using (Context context = new Context())
            {
                using (var transaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        // Buscar comprobante
                        var comprobante = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == autorizacionDto.Id);
                        if(comprobante ==null)
                        {
                            return null;
                        }

                        var tbrutaXml = context.TbrutasXmls.FirstOrDefault(c => c.FkComprobanteVenta == comprobante.IdDocumentoCabecera);
                        if (tbrutaXml == null)
                        {
                            return null;
                        }

                        // The query uses the access key already stored on the header, so a key
                        // must have been assigned before this is called.
                        CRespuestaAutorizacion objAutorizacion = cFuncionesComprobantes.AutorizacionComprobantePrueba(comprobante.ClaveAccesoXML);

                        // Only the exact, case-sensitive state "AUTORIZADO" counts as authorized;
                        // any other state, or no Comprobantes, takes the else branch.
                        if (objAutorizacion.Comprobantes != null && objAutorizacion.Comprobantes.Autorizacion.Estado.Equals("AUTORIZADO"))
                        {
                            cFuncionesComprobantes.xmlAutorizado(tbrutaXml.RutaFirmado, @"C:\PruebasFacturacion\\documentosautorizados\\" + comprobante.ClaveAccesoXML + ".xml", objAutorizacion.Comprobantes.Autorizacion.Estado, objAutorizacion.ClaveAccesoConsultada.ToString(), objAutorizacion.Comprobantes.Autorizacion.FechaAutorizacion.ToString());

                            comprobante.DocAutorizado = true;
                            comprobante.pathDocXmlGenerado = @"C:\PruebasFacturacion\\documentosautorizados\\" + comprobante.ClaveAccesoXML + ".xml";

                            await context.SaveChangesAsync();
                            transaction.Commit();

                            var respuestaAutorizacionSri = new RespuestaAutorizacionSri
                            {
                                RespuestaAutorizacion = objAutorizacion.Comprobantes.Autorizacion.Estado
                            };

                            return respuestaAutorizacionSri;
                        }
                        else
                        {
                            comprobante.DocAutorizado = false;

                            if (objAutorizacion.Comprobantes != null && objAutorizacion.Comprobantes.Autorizacion != null)
                            {
                                comprobante.MensajeErrorDocAutorizado = objAutorizacion.Comprobantes?.Autorizacion?.Mensajes.Mensaje.mensaje;
                            }
                            else
                            {
                                comprobante.MensajeErrorDocAutorizado = objAutorizacion.Comprobantes?.Autorizacion?.Estado;
                            }
                            context.SaveChanges();
                            transaction.Commit();

                            var respuestaAutorizacionSri = new RespuestaAutorizacionSri
                            {
                                RespuestaAutorizacion = objAutorizacion.Comprobantes?.Autorizacion?.Estado
                            };

                            // RespuestaAutorizacion can be null here when the response carried no
                            // Comprobantes.
                            return respuestaAutorizacionSri;


                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including in the authorization call or the file write,
                        // reloads the header, marks it not authorized, clears the path and
                        // commits. The exception text is then returned in the field that normally
                        // holds the state.
                        var comprobante = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == autorizacionDto.Id);

                        comprobante.DocAutorizado = false;
                        comprobante.MensajeErrorDocAutorizado = ex.Message;
                        comprobante.pathDocXmlGenerado = "";
                      
                        context.SaveChanges();
                        transaction.Commit();

                        var respuestaAutorizacionSri = new RespuestaAutorizacionSri
                        {
                            RespuestaAutorizacion = ex.Message
                        };
                        return respuestaAutorizacionSri;
                    }

                }
            }
        }
        /// <summary>
        /// Posts a SOAP authorization request itself instead of going through the helper. It
        /// returns true once an "AUTORIZADO" result has been saved, even if the later report or
        /// RIDE step fails. It returns false on any other state or on any exception that reaches
        /// the outer catch. The caller owns the context, and every change tracked on it is saved by
        /// the SaveChangesAsync calls here.
        /// </summary>
        public async Task<bool> AutorizacionComprobanteoffline(Context context, string claveAcceso, long IdDocumentoCabecera, string xmlClaveAcceso, long IdUsuario)
        {
            CRespuestaAutorizacion comprobantes = new CRespuestaAutorizacion();
            DocumentoCabecera documentoCabecera;
            bool autorizadoGuardado = false;
            try
            {
            
                XmlDocument soapEnvelopeXml = new XmlDocument();
                // The endpoint comes from the "UrlAutorizacionSri" app setting; the timeout is
                // 500000 ms, about 8.3 minutes.
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["UrlAutorizacionSri"]);

                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                webRequest.Timeout = 500000;

                // The claveAcceso argument is replaced by xmlClaveAcceso, so only xmlClaveAcceso
                // decides which key is queried.
                claveAcceso = xmlClaveAcceso;
                /*Cargamos dentro del objeto XML el XML anterior */
                soapEnvelopeXml.LoadXml(new CSoapXML().AutorizacionComprobanteSoap(claveAcceso));

                using (Stream stream = webRequest.GetRequestStream())
                {
                    soapEnvelopeXml.Save(stream);
                }
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        var respuestaXml = XDocument.Parse(rd.ReadToEnd());


                        foreach (var respuestaAutorizacion in respuestaXml.Descendants("RespuestaAutorizacionComprobante").ToList())
                        {
                            comprobantes = (CRespuestaAutorizacion)this.DeserializeFromXElement(respuestaAutorizacion, typeof(CRespuestaAutorizacion));
                        }

                        if (comprobantes.Comprobantes != null && comprobantes.Comprobantes.Autorizacion.Estado.Equals("AUTORIZADO"))
                        {
                            try
                            {

                                #region 2 OPCIONS GUARDAR ARCHIVOS PDFS XML

                                // The header and its TbrutasXmls row are not null-checked. If
                                // either is missing the exception is raised before
                                // autorizadoGuardado is set, so it is rethrown and the outer catch
                                // returns false.
                                var documentoCabecera1 = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);

                                var tbRutaxmls = context.TbrutasXmls.FirstOrDefault(c => c.FkComprobanteVenta == documentoCabecera1.IdDocumentoCabecera);

                                cFuncionesComprobantes.xmlAutorizado(tbRutaxmls.RutaFirmado, @"C:\PruebasFacturacion\\documentosautorizados\\" + xmlClaveAcceso + ".xml", comprobantes.Comprobantes.Autorizacion.Estado, xmlClaveAcceso, comprobantes.Comprobantes.Autorizacion.FechaAutorizacion.ToString());

                                documentoCabecera1.pathDocAutorizado = @"C:\PruebasFacturacion\\documentosautorizados\\" + xmlClaveAcceso + ".xml";
                                documentoCabecera1.DocAutorizado = true;
                                documentoCabecera1.FechaAutorizacion = comprobantes.Comprobantes.Autorizacion.FechaAutorizacion;
                                await context.SaveChangesAsync();
                                // From this point on, failures in report or RIDE generation are
                                // swallowed by the catch below.
                                autorizadoGuardado = true;
                                              

                                ReporteGenerarFacturaOrdenFacturacion(context, IdDocumentoCabecera, IdUsuario);

                                PdfDTO pdfDTO = new PdfDTO();

                                int idComprobanteConvert;
                                // TryParse of the long's text fails for ids above int.MaxValue,
                                // leaving Id at 0; for example 3000000000 gives Id 0.
                                int.TryParse(IdDocumentoCabecera.ToString(), out idComprobanteConvert);

                                pdfDTO.Id = idComprobanteConvert;
                                pdfDTO.RucEmpresa = documentoCabecera1.Persona.Ruc;
                                // A null result from GeneracionRide clears pathDocRide and
                                // DocRide. DocEnviar is set only when a RIDE path exists.
                                var rideGenerado = await GeneracionRide(pdfDTO);
                                if (rideGenerado != null)
                                {
                                    documentoCabecera1.pathDocRide = rideGenerado.RutaPDF;
                                    documentoCabecera1.DocRide = true;
                                    documentoCabecera1.DocEnviar = true;
                                    await context.SaveChangesAsync();
                                }
                                else
                                {
                                    documentoCabecera1.pathDocRide = "";
                                    documentoCabecera1.DocRide = false;
                                    await context.SaveChangesAsync();
                                }
                                #endregion



                            }
                            catch (Exception ex)
                            {                       
                                // Errors before the authorized state was saved go on to the outer
                                // catch, which resets the flags and returns false.
                                if (!autorizadoGuardado)
                                    throw ex;
                            }
                            return true;
                        }
                        else
                        {
                            try
                            {
                                var doc2 = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                                doc2.DocAutorizado = false;

                                if (comprobantes.Comprobantes != null)
                                {


                                    // Stores the first message text, or "" when the response holds
                                    // no message. "NO AUTORIZADO" is used when there is no
                                    // Comprobantes at all.
                                    doc2.MensajeErrorDocAutorizado = comprobantes.Comprobantes.Autorizacion.Mensajes?.Mensaje?.mensaje ?? "";
                                }
                                else
                                {
                                    doc2.MensajeErrorDocAutorizado = "NO AUTORIZADO";
                                }


                                ReporteGenerarFacturaOrdenFacturacion(context, IdDocumentoCabecera, IdUsuario);

                                await context.SaveChangesAsync();
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                            return false;
                        }

                    }
                }

            }
            catch (Exception e)
            {

                // Opens its own transaction on the caller's context. Along with the reset fields,
                // it saves any changes still pending from the failed steps.
                using (var transaction = context.Database.BeginTransaction())
                {
                    documentoCabecera = context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                    documentoCabecera.pathDocAutorizado = "";
                    documentoCabecera.DocAutorizado = false;
                    await context.SaveChangesAsync();
                    transaction.Commit();
                }
                return false;
            }


       }

        /// <summary>
        /// Weights the digits from the left with 7,6,5,4,3,2 and then starts again at 7, takes 11
        /// minus the sum mod 11, and appends that digit. For "123": 1·7+2·6+3·5=34, 34 mod 11=1,
        /// 11−1=10 becomes 1, giving "1231".
        /// </summary>
        public ViewMod11Dto Modulo11(Modulo11DTO modulo11DTO)
        {
            int total = 0;
            int baseNumero = 7;

            // Null parts concatenate as empty. The trailing "1" is part of the checksum input and
            // of the returned key.
            var cadena = modulo11DTO.Fecha + modulo11DTO.TipoComprobante + modulo11DTO.RucEmpresa + modulo11DTO.Ambiente + modulo11DTO.PtoEmision + modulo11DTO.Sucursal
                + modulo11DTO.Secuencial + modulo11DTO.Digito8 + "1";
            foreach (var item in cadena.ToCharArray())
            {
                // Any character that is not a digit makes Convert.ToInt32 throw FormatException.
                total = total + (Convert.ToInt32(item.ToString()) * baseNumero);
                baseNumero = baseNumero - 1;
                if (baseNumero == 1)
                {
                    baseNumero = 7;
                }
            }
            var digitoVerificador = total % 11;
            digitoVerificador = 11 - digitoVerificador;
            // A result of 11 (sum divisible by 11, e.g. 22) maps to 0, and 10 maps to 1, so the
            // check is always one digit.
            if (digitoVerificador == 11)
            {
                digitoVerificador = 0;
            }
            if (digitoVerificador == 10)
            {
                digitoVerificador = 1;
            }

            var modulo11 = new ViewMod11Dto
            {
                ClaveAcceso = cadena + digitoVerificador.ToString(),
            };

            return modulo11;
        }

    }

}
