/*
 * Runs one document header through access-key assignment, XML creation, signing, submission and
 * authorization, then report generation, all inside a single database transaction on one shared
 * context. The access key is reused when the header already stores one; otherwise it is built and
 * saved first. The XML and signing steps follow in that order. The AmbienteSri setting then
 * chooses between two paths: GuardarXMLAutorizado with ConsultaAutorizacionLocal, or
 * RecepcionComprobanteoffline with TareaGenerarDoc. Each helper receives the same context, so its
 * writes join the transaction that is committed only at the end.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Xml.Serialization;
namespace Jalvotec.Logic.Clases
{
    public partial class DocElectFacturaClass: Controller

    {
        /// <summary>
        /// The result always holds a single entry whose key is the success flag and whose value is
        /// the message, which is empty on success. Every early return and every caught exception
        /// leaves the using blocks without Commit.
        /// </summary>
        public async Task<Dictionary<bool, string>> RecepcionyAutorizacionSRI(long IdUsuario, long IdDocumentoCabecera)
        {
            // Each exit path adds exactly one entry before returning.
            Dictionary<bool, string> respuesta = new Dictionary<bool, string>();
            bool status = true;
            string mensaje = string.Empty;
            // This context is passed to every helper below so they all work inside the transaction
            // opened next.
            using (ApoloData.Context contextConsulta = new ApoloData.Context())
            {
                using (var dbContextTransaction = contextConsulta.Database.BeginTransaction())
                {
                    try
                    {
                        string xmlClaveAcceso = "";

                        var consultaUsuario = contextConsulta.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
                        // The value is compared only with "1"; any other value, including a
                        // missing setting, takes the second path at each branch.
                        string Ambiente = ConfigurationManager.AppSettings["AmbienteSri"];
                        var documentoCabecera = contextConsulta.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
                        Random random = new Random();
                        // Gives an eight-digit numeric part for the access key, e.g. 4521 becomes
                        // "00004521" through the D8 format.
                        int cadena = random.Next(0, 100000000);
                        string cadenaCeros = cadena.ToString("D8");
                        // Secuencial is expected to hold three dash-separated parts, e.g.
                        // "001-002-000000123" gives "001", "002" and "000000123". With fewer
                        // parts, the indexing below throws and the inner catch handles it.
                        var CadenaDocumento = documentoCabecera.Secuencial.Split('-');
                        try
                        {
                            // The query targets the same row and context as documentoCabecera, so
                            // it returns the same tracked entity, and saving it updates that row.
                            var documentoClave = contextConsulta.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
                            // A stored key is reused, so running the method again for the same
                            // document keeps the key that was already issued.
                            if (documentoClave.ClaveAccesoXML != null && documentoClave.ClaveAccesoXML != "")
                            {
                                xmlClaveAcceso = documentoClave.ClaveAccesoXML;
                            }
                            else
                            {
                                if (Ambiente == "1")
                                {
                                    // The key is built from the issue date as ddMMyyyy, the code
                                    // "01", the company RUC, the environment, the three Secuencial
                                    // parts and the random digits. It is saved at once so that the
                                    // later steps can read it.
                                    xmlClaveAcceso = ClaveAcceso(documentoClave.FechaEmision.ToString("ddMMyyyy"), "01", documentoCabecera.Empresa.Ruc, Ambiente, CadenaDocumento[0].ToString(), CadenaDocumento[1].ToString(), CadenaDocumento[2].ToString().Trim(), cadenaCeros);

                                    documentoClave.ClaveAccesoXML = xmlClaveAcceso;
                                    await contextConsulta.SaveChangesAsync();
                                }
                                else
                                {
                                    xmlClaveAcceso = ClaveAcceso(documentoClave.FechaEmision.ToString("ddMMyyyy"), "01", documentoClave.Empresa.Ruc, Ambiente, CadenaDocumento[0].ToString(), CadenaDocumento[1].ToString(), CadenaDocumento[2].ToString().Trim(), cadenaCeros);
                                    documentoClave.ClaveAccesoXML = xmlClaveAcceso;
                                    await contextConsulta.SaveChangesAsync();
                                }

                            }

                        }
                        catch (Exception)
                        {
                            // The transaction is rolled back before rethrowing. The outer catch
                            // then turns the exception into a false entry.
                            dbContextTransaction.Rollback();
                            throw;
                        }

                        // The call blocks until the XML step finishes, because the TbrutasXmls row
                        // for this document is looked up right after it.
                        Task.Run(async () => await CrearXmlFact(contextConsulta, IdDocumentoCabecera, Ambiente, IdUsuario, xmlClaveAcceso)).GetAwaiter().GetResult();
                        var IdComp = 0;
                        // The long id is converted to int for the TbrutasXmls lookup. If the id is
                        // outside the int range, TryParse leaves 0.
                        Int32.TryParse(documentoCabecera.IdDocumentoCabecera.ToString(), out IdComp);
                        var comprobanteFirmar = contextConsulta.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == IdComp);
                        // These checks return a false entry with a message. They do not commit.
                        if (documentoCabecera.Empresa == null)
                        {
                            status = false;
                            mensaje = "Ocurrió un error. No se encontró la empresa";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }
                        if (documentoCabecera.Empresa == null || string.IsNullOrEmpty(documentoCabecera.Empresa.Direccion))
                        {
                            status = false;
                            mensaje = "Ocurrió un error. La direccion de la empresa no debe estar vacia.";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }
                        if (documentoCabecera.Persona == null || string.IsNullOrEmpty(documentoCabecera.Persona.Direccion))
                        {
                            status = false;
                            mensaje = "Ocurrió un error. La direccion del cliente no debe estar vacia.";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }
                        if (comprobanteFirmar == null)
                        {
                            status = false;
                            mensaje = "Ocurrió un error. No se encontró el comprobante a firmar.";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }

                        if (comprobanteFirmar == null)
                        {
                            status = false;
                            mensaje = "Ocurrió un error. No se encontró el comprobante a firmar.";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }
                        try
                        {
                            var rutasdatosFE = contextConsulta.Tbdatosfacturacionelectronicas.FirstOrDefault(e => e.Activo && e.IdUsuario == IdUsuario);


                            var comprobanteFirma = contextConsulta.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == IdComp);

                            // The call blocks until signing finishes. It receives the access key
                            // and the company RUC.
                            Task.Run(async () => await GenerarDocumentoFirmado(contextConsulta, IdDocumentoCabecera, xmlClaveAcceso, documentoCabecera.Empresa.Ruc)).GetAwaiter().GetResult();

                            var ConsultaFirmado = contextConsulta.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdComp);
                            // The signed-file path is stored on both the header and the
                            // TbrutasXmls row. The second path later reads the file back from
                            // RutaFirmado.
                            ConsultaFirmado.pathDocFirmado = "C:\\PruebasFacturacion\\\\documentosfirmados\\\\"+ xmlClaveAcceso + ".xml";
                            comprobanteFirma.RutaFirmado = "C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml";
                            ConsultaFirmado.DocFirmado = true;
                            contextConsulta.SaveChanges();
                        }
                        catch (Exception ex)
                        {
                            // Any failure while signing stores the exception text in
                            // pathDocFirmado and clears DocFirmado. Whatever the cause, the same
                            // signature message is returned.
                            var ConsultaFirmado = contextConsulta.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdComp);
                            ConsultaFirmado.pathDocFirmado = ex.Message;
                            ConsultaFirmado.DocFirmado = false;
                            contextConsulta.SaveChanges();
                            status = false;
                            mensaje = "Ocurrió un error. No se encontró la firma electrónica.";
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }

                        RespuestaRecepcionSri respuestaRecepcion = new RespuestaRecepcionSri();

                        // Both branches at this point use the access key that was saved earlier.
                        if (Ambiente == "1")
                        {
                            Task.Run(async () => await GuardarXMLAutorizado(xmlClaveAcceso)).GetAwaiter().GetResult();

                        }
                        else
                        {
                            var comprobanteFirmarByte = contextConsulta.TbrutasXmls.FirstOrDefault(c => c.FkComprobanteVenta == documentoCabecera.IdDocumentoCabecera);
                            // The signed file is read from the path stored above. A missing file
                            // throws here, and the outer catch reports it.
                            byte[] comprobanteFirmarbytes = System.IO.File.ReadAllBytes(comprobanteFirmarByte.RutaFirmado);
                            // The signed XML bytes are sent as Base64 text.
                            var textoxmlencriptado = System.Convert.ToBase64String(comprobanteFirmarbytes);
                            await RecepcionComprobanteoffline(contextConsulta, textoxmlencriptado, IdDocumentoCabecera);
                        }

                        if (Ambiente == "1")
                        {
                            var autorizacion = new AutorizacionDto();
                            int IdDocumentoCabeceraAutori = 0;
                            // The same long-to-int conversion as IdComp fills the authorization
                            // request id.
                            Int32.TryParse(IdDocumentoCabecera.ToString(), out IdDocumentoCabeceraAutori);
                            autorizacion.Id = IdDocumentoCabeceraAutori;
                            // The authorization is checked before the report is generated. Commit
                            // happens only after both have finished.
                            Task.Run(async () => await ConsultaAutorizacionLocal(contextConsulta, autorizacion)).GetAwaiter().GetResult();
                            ReporteGenerarFacturaOrdenFacturacion(contextConsulta, IdDocumentoCabecera, IdUsuario);
                            dbContextTransaction.Commit();
                            respuesta.Add(status, mensaje);
                            return respuesta;
                        }
                        else
                        {
                            var autorizacion = new AutorizacionDto();
                            int IdDocumentoCabeceraAutori = 0;
                            Int32.TryParse(IdDocumentoCabecera.ToString(), out IdDocumentoCabeceraAutori);
                            autorizacion.Id = IdDocumentoCabeceraAutori;
                            // TareaGenerarDoc is called with the literal "0" and the same int id.
                            // The call blocks until it completes.
                            var resultadoAutorizacion = Task.Run(async () => await TareaGenerarDoc(contextConsulta, "0", IdDocumentoCabeceraAutori, autorizacion)).GetAwaiter().GetResult();

                            // The report is generated before the commit, so its database writes
                            // belong to the same transaction.
                            ReporteGenerarFacturaOrdenFacturacion(contextConsulta, IdDocumentoCabecera, IdUsuario);
                            respuesta.Add(status, mensaje);
                            dbContextTransaction.Commit();
                            return respuesta;
                        }

                        status = false;
                        mensaje = "Ocurrió un error inesperado. Contactarse con soporte técnico.";
                        respuesta.Add(status, mensaje);
                        return respuesta;
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled earlier, including one rethrown by the
                        // access-key block or one thrown by a helper, ends up here. It is returned
                        // as a false entry that carries the exception message.
                        status = false;
                        mensaje = "Ocurrió un error inesperado. Error: " + ex.Message;
                        respuesta.Add(status, mensaje);
                        return respuesta;
                    }
                }
            }
        }
    }
}
