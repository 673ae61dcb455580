/*
 * Builds a filtered list of a user's company electronic documents, works out the errors recorded
 * on each one, counts documents by status, and marks a single document as charged.
 * ListarDocumentosElectronicosApi finds the user's company, narrows its active document headers by
 * the filters, and projects them to DocumentoElectronicoModel. It then calls
 * ObtenerErroresDocumentos, filters by status, and attaches the detail lines. GetConteoDocumentos
 * and the status filter use the same predicates, so both expect ErroresDocumentos to be filled
 * already. AplicarCobro writes the charged flags inside a database transaction and reports the
 * outcome through ModeloBaseRespuesta.
 */
using AgricolaData.Entities;
using Jalvotec.Models;
using ApoloData;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Web;
using Jalvotec.Logic.General;
using NLog;
using Jalvotec.Models.General;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using RestSharp;
using System.Security.Principal;
using System.Xml.Schema;
using System.Drawing.Imaging;
using System.Web.Mvc;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Listado de documentos electronicos de la empresa del usuario.
        /// </summary>
        /// <param name="filtros"></param>
        /// <returns></returns>
        public ListarDocumentosGeneradosModel ListarDocumentosElectronicosApi(FiltrosDocumentosElectronicosModel filtros,long idUsuario)
        {
            var model = new ListarDocumentosGeneradosModel();
            // Obtengo info de la empresa para validar los documentos vigentes.
            UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == idUsuario);
            // The company comes from the first active user-company link of the user, and then only
            // active headers of that company are queried.
            Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var Documentos = _context.DocumentoCabecera.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);
            // The date range applies only when both ends are given, and TruncateTime compares only
            // the date part of FechaEmision. For example, a document issued at 15:30 still passes
            // when Hasta is that same day at midnight.
            if (filtros.Desde != null && filtros.Hasta != null)
            {
                Documentos = Documentos.Where(x =>DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }
            
            // The placeholder text "Seleccione un codigo" counts as no code chosen. A real code
            // builds a new query on the active headers of the company by Secuencial.
            if (!string.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                Documentos = _context.DocumentoCabecera.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }

            // Null and zero both mean no filter for the document type, and the same holds for the
            // person below.
            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0)
            {
                Documentos = Documentos.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
            }
            
            if (filtros.IdPersona != null && filtros.IdPersona != 0)
            {
                Documentos = Documentos.Where(x => x.IdPersona == filtros.IdPersona);
            }
            
            // The projection is translated to SQL, so a null DiasCredito becomes 0 there. Rows are
            // sorted by the day part of FechaRegistro, newest day first, and the order within one
            // day is not fixed.
            model.Documentos = Documentos.Select(x => new DocumentoElectronicoModel
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoCabecera = x.IdDocumentoCabecera,
                IdTipoDocumento = x.IdTipoDocumento,
                IdEmpresa = x.IdEmpresa,
                IdEstablecimiento = x.IdEstablecimiento,
                IdPuntoVenta = x.IdPuntoVenta,
                IdPersona = x.IdPersona,
                Descripcion = x.Descripcion,
                FechaEmision = x.FechaEmision,
                DireccionMatriz = x.Empresa.Direccion,
                DireccionSucursal = x.Empresa.Direccion,
                Info1Direccion = x.Info1Direccion,
                Info2Email = x.Info2Email,
                IdFormaPago = x.IdFormaPago,
                Secuencial = x.Secuencial,
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                NumDocumento = x.NumDocumento,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                DiasCredito = x.DiasCredito == null ? 0 : (long)x.DiasCredito,
                FechaRegistro = (DateTime)x.FechaCreacion,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                FechaCobro = x.FechaCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();
            
            // This must run before the status switch, because "Documentos Pendientes" keeps only
            // documents whose ErroresDocumentos list is empty.
            ObtenerErroresDocumentos(model.Documentos);
            if (!string.IsNullOrEmpty(filtros.TipoSeleccion))
            {
                 switch (filtros.TipoSeleccion)
                {
                    case "Documentos Emitidos":
                        model.Documentos = model.Documentos.Where(x => x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false).ToList();
                        break;
                    case "Documentos Pendientes":
                        model.Documentos = model.Documentos.Where(x => !(x.DocAutorizado != null && x.DocAutorizado == true) && x.DocAnulado == false && x.DocCobrado == false && x.ErroresDocumentos.Any() != true).ToList();
                        break;
                    case "Documentos Anulados":
                        model.Documentos = model.Documentos.Where(x => x.DocAnulado == true).ToList();
                        break;
                    case "Documentos Cobrados":
                        model.Documentos = model.Documentos.Where(x => x.DocCobrado == true && x.DocAutorizado == true).ToList();
                        break;
                    case "Todos":
                        model.Documentos = model.Documentos.ToList();
                        break;
                }
            }
            // Each remaining document runs one query for its detail lines and one Find per line,
            // so the query count grows with documents times lines.
            foreach (var documento in model.Documentos)
            {
                var DocumentoDetalles = _context.DocumentoDetalles.Where(x => x.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
                foreach (var item in DocumentoDetalles)
                {
                    var itemDocumento = new ItemDocumentCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    // A detail line whose product is not found is left out of Items with no error.
                    if (producto != null)
                    {
                        itemDocumento.IdDocumentoCabecera = item.IdDocumentoCabecera;
                        itemDocumento.IdProducto = (long)item.IdProducto;
                        // If Cantidad is fractional, Convert.ToInt32 rounds to the nearest integer
                        // and sends halves to the even one, so 2.5 becomes 2 and 3.5 becomes 4.
                        itemDocumento.Cantidad = Convert.ToInt32(item.Cantidad);
                        itemDocumento.Precio = item.Precio;
                        itemDocumento.Descuento = item.Descuento;
                        itemDocumento.Subtotal = item.SubTotal;
                        itemDocumento.Total = item.Total;
                        itemDocumento.NombreProducto = producto.Nombre;
                        documento.Items.Add(itemDocumento);
                    }
                }



            }
            return model;
        }

        /// <summary>
        /// Each count reads ErroresDocumentos, so ObtenerErroresDocumentos must have run on the
        /// list first, or the error-based counts see empty lists.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoElectronicoModel> listaDocumentos)
        {
            var documentos = new DocumentosElectronicosConteoPorGrupoModel();
            // Emitidos and Cobrados are disjoint through DocCobrado, and NoEnviados and Errores
            // are disjoint through ErroresDocumentos. The counts need not add up to the list size.
            // For example, a charged, unvoided document that is not authorized and has no errors
            // falls in no group.
            var NumDocsEmitidos = listaDocumentos.Where(x => x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false).Count();
            var NumDocsNoEnviados = listaDocumentos.Where(x => !(x.DocAutorizado != null && x.DocAutorizado == true) && x.DocAnulado == false && x.DocCobrado == false && x.ErroresDocumentos.Any() != true).Count();
            var NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado == true).Count();
            // A voided document that is charged and authorized is counted both here and in
            // NumDocsAnulados.
            var NumDocsCobrados = listaDocumentos.Where(x => x.DocCobrado == true && x.DocAutorizado == true).Count();
            // Unlike the other groups, a document counts as an error whether it is charged or not,
            // as long as it is not authorized and not voided.
            var NumDocsErrores = listaDocumentos.Where(x => x.DocAutorizado != true && x.DocAnulado == false && x.ErroresDocumentos.Any() == true).Count();
            documentos.NumDocsEmitidos = NumDocsEmitidos;
            documentos.NumDocsNoEnviados = NumDocsNoEnviados;
            documentos.NumDocsAnulados = NumDocsAnulados;
            documentos.NumDocsCobrados = NumDocsCobrados;
            documentos.NumDocsErrores = NumDocsErrores;
            return documentos;
        }
        //Metodo para obtener errores de un documento. recibe un documento electronico,
        //recibe los mensajes de errores, extrae y los almacena la lista de errores de la
        //documento que se le ha pasado como parametro. si se manda una lista de documentos
        //el metodo revisa para cada doc cual es su error y lo guarda en la propiedad ErroresDocumento
        public void ObtenerErroresDocumentos(List<DocumentoElectronicoModel> documentos)
        {
            // Each check needs a non-empty message and its flag explicitly false, and a null flag
            // adds nothing. Entries are added to the document's existing list, so running this
            // twice on the same objects repeats them. The order is email, reception,
            // authorization, RIDE, XML, signature.
            foreach (var doc in documentos)
            {
                ErroresDocumentos erroresDocumento = new ErroresDocumentos();

                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    // This first check reuses the ErroresDocumentos object created above, and each
                    // later check makes a new one, so no entry is shared between two slots.
                    if (doc.DocEnviar != null && doc.DocEnviar == false)
                    {
                        erroresDocumento.TipoError = "Envio Correo";
                        erroresDocumento.Error = doc.MensajeErrorCorreoEnviado;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    if (doc.DocRecibido != null && doc.DocRecibido == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Recepción Documento";
                        erroresDocumento.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    if (doc.DocAutorizado != null && doc.DocAutorizado == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Autorización Documento";
                        erroresDocumento.Error = doc.MensajeErrorDocAutorizado;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {
                    if (doc.DocRide != null && doc.DocRide == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Error Ride";
                        erroresDocumento.Error = doc.MensajeErrorDocRide;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    if (doc.DocXmlGenerado != null && doc.DocXmlGenerado == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Error generación XML";
                        erroresDocumento.Error = doc.MensajeErrorDocXmlGenerado;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    if (doc.DocFirmado != null && doc.DocFirmado == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Error firma documento";
                        erroresDocumento.Error = doc.MensajeErrorocFirmado;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

            }
        }

        /// <summary>
        /// This is the single-document variant. Email, RIDE, XML and signature errors count only
        /// while DocAutorizado is not true, authorization errors only when it is false, and
        /// reception errors whatever it holds.
        /// </summary>
        public List<ErroresDocumentos> ObtenerErroresDocumento(DocumentoElectronicoModel doc)
        {
            if (doc != null)
            {
                List<ErroresDocumentos> erroresDocumentos = new List<ErroresDocumentos>();
                ErroresDocumentos erroresDocumento = new ErroresDocumentos();

                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    // Because of this guard, an authorized document never reports a failed email
                    // send here, while the list variant would report one.
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocEnviar != null && doc.DocEnviar == false)
                        {
                            erroresDocumento.TipoError = "Envio Correo";
                            erroresDocumento.Error = doc.MensajeErrorCorreoEnviado;
                            doc.ErroresDocumentos.Add(erroresDocumento);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    // Both this check and the inner one need DocAutorizado to be exactly false, so
                    // a null value adds no authorization error.
                    if (doc.DocAutorizado == false)
                    {
                        if (doc.DocAutorizado != null && doc.DocAutorizado == false)
                        {
                            erroresDocumento = new ErroresDocumentos();
                            erroresDocumento.TipoError = "Autorización Documento";
                            erroresDocumento.Error = doc.MensajeErrorDocAutorizado;
                            doc.ErroresDocumentos.Add(erroresDocumento);
                        }
                    }
                }

                // This variant checks reception after authorization, the reverse of the list
                // variant, so entries come out in a different order.
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    if (doc.DocRecibido != null && doc.DocRecibido == false)
                    {
                        erroresDocumento = new ErroresDocumentos();
                        erroresDocumento.TipoError = "Recepción Documento";
                        erroresDocumento.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(erroresDocumento);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocAutorizado != true)
                        {
                            if (doc.DocRide != null && doc.DocRide == false)
                            {
                                erroresDocumento = new ErroresDocumentos();
                                erroresDocumento.TipoError = "Error Ride";
                                erroresDocumento.Error = doc.MensajeErrorDocRide;
                                doc.ErroresDocumentos.Add(erroresDocumento);
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocXmlGenerado != null && doc.DocXmlGenerado == false)
                        {
                            erroresDocumento = new ErroresDocumentos();
                            erroresDocumento.TipoError = "Error generación XML";
                            erroresDocumento.Error = doc.MensajeErrorDocXmlGenerado;
                            doc.ErroresDocumentos.Add(erroresDocumento);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocFirmado != null && doc.DocFirmado == false)
                        {
                            erroresDocumento = new ErroresDocumentos();
                            erroresDocumento.TipoError = "Error firma documento";
                            erroresDocumento.Error = doc.MensajeErrorocFirmado;
                            doc.ErroresDocumentos.Add(erroresDocumento);
                        }
                    }
                }

            }
            // The returned list is the document's own list, with the new entries appended to what
            // it already held, so a caller that changes it also changes doc. A null doc gives a
            // new empty list.
            return doc != null ? doc.ErroresDocumentos : new List<ErroresDocumentos>();
        }

        /// <summary>
        /// metodo para aplicar el cobro a un documento electronico, marcandolo como cobrado
        /// </summary>
        /// <param name="id">id del documento electronico</param>
        /// <returns>modelo base respuesta </returns>
        public ModeloBaseRespuesta AplicarCobro(long id)
        {
            // The transaction begins before the try, so a failure in BeginTransaction itself is
            // not caught by the handler below.
            var transaction = _context.Database.BeginTransaction();

            try
            {
                // Find looks up the header by primary key. A missing id returns a failure and
                // makes no change.
                var doc = _context.DocumentoCabecera.Find(id);
                if (doc != null)
                {

                    // Only the charged flags and the audit fields change. The authorization and
                    // void state are not checked, so a charged document shows under "Documentos
                    // Cobrados" only once DocAutorizado is also true.
                    doc.DocCobrado = true;
                    doc.FechaCobrado = DateTime.Now;
                    doc.UsuarioModificacion = _currentUser.Identity.Name;
                    doc.FechaModificacion = DateTime.Now;
                    // SaveChanges writes the changes inside the transaction, and they become final
                    // only when Commit runs after it.
                    _context.SaveChanges();

                    transaction.Commit();
                    return new ModeloBaseRespuesta()
                    {
                        Exitoso = true
                    };
                }

                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "No existe documento electronico."
                };
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the caller gets a generic message with
                // no details of the error.
                _logger.Error(e.Message);
                transaction.Rollback();
                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }
    }
}
