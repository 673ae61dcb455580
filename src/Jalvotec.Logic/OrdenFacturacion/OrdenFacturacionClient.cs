/*
 * Reads document headers flagged as loaded billing orders for the company linked to the signed-in
 * web user, and turns the rows into view models for listing, counting and error display. Each
 * instance captures the request's user and opens its own data context, and every method shares
 * both. ListarOrdenesPorEmpresa is the main path. It resolves the user's company, filters headers
 * in SQL, narrows them by a status label in memory, loads line items per document and then
 * attaches at most one error per document through ObtenerErroresDocumentos. GetConteoDocumentos
 * and GetListaCaducados take such a list back in: the first counts it by the same status rules,
 * and the second re-queries which of its documents are past their order's billing deadline.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ApoloData;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Jalvotec.Logic.OrdenFacturacion
{
    public class OrdenFacturacionClient
    {
        private Logger _logger;
        /// <summary>
        /// One data context per instance, used by every query in the class. Entities tracked by one
        /// call stay in it for later calls on the same instance, so Find can return an already
        /// loaded product without a database trip.
        /// </summary>
        private Context _context;
        /// <summary>
        /// Captured once at construction, so every method acts for the user of the request that
        /// created the instance, even if the instance is kept longer.
        /// </summary>
        private IPrincipal _currentUser;


        public OrdenFacturacionClient()
        {


            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new Context();
            // HttpContext.Current is null outside an ASP.NET request, so constructing the class
            // there throws a NullReferenceException before any method can run.
            _currentUser = HttpContext.Current.User;

        }

        /// <summary>
        /// Returns only the numeric id of the current user wrapped in the shared response model.
        /// Failures are reported inside the model instead of being thrown.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario()
        {
            try
            {
                ModeloBaseRespuesta modeloRespuesta = new ModeloBaseRespuesta();
                // GetUserId<long> yields 0 when the identity carries no user id claim. An id that
                // cannot be converted to long throws and ends in the catch below.
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                modeloRespuesta.IdUsuario = IdUsuario;
                return modeloRespuesta;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The caller receives the same text in
                // Mensaje, with Exitoso false.
                _logger.Error(ex.Message);

                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = ex.Message
                };
            }
        }


        /// <summary>
        /// Lists active billing-order documents received by the user's company, optionally filtered
        /// by emission date range, sequential code, document type, person and a status label. Each
        /// result carries its line items and at most one error entry. A null or zero
        /// idTipoDocumento or idPersona means no filter on that column.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarOrdenesPorEmpresa(DateTime? fechaDesde, DateTime? fechaHasta, string estado,
            string tipoSeleccion, string codigo,long? idTipoDocumento=null, long? idPersona=null)
        {

            long IdUsuario = _currentUser.Identity.GetUserId<long>();

            // Takes the first active link only. When a user is linked to several companies, the
            // winner depends on database order, because no OrderBy is applied.
            UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas
            .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas
            .FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);

            // Matches on IdEmpresaReceptora, so these are documents the company received rather
            // than issued. The query is only composed here and runs at the ToList below.
            var listaDocumentosSql = _context.DocumentoCabecera
                .Where(x => x.Activo == true
                && x.EsOrdenFacturacionCargada == true
                && x.IdEmpresaReceptora == Empresa.IdEmpresa
                );

            // The date filter applies only when both ends are given; a single end is ignored.
            // FechaEmision is truncated to its date, so the time of issue does not matter. For
            // example, with fechaDesde at day 1 00:00 and fechaHasta at day 3 00:00, a document
            // issued on day 3 at 18:30 truncates to day 3 00:00 and is kept.
            if (fechaDesde!=null && fechaHasta!=null)
            {
                listaDocumentosSql = listaDocumentosSql
               .Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
                    
             }

    // The placeholder text from the selector counts as no code. A real code rebuilds the query
    // from the base filters. Because of that, a date range set above is not applied when searching
    // by code, while the type and person filters below still are.
    if(!string.IsNullOrEmpty(codigo) && codigo!= "Seleccione un codigo")
            {
                listaDocumentosSql = _context.DocumentoCabecera
               .Where(x => x.Activo == true
               && x.EsOrdenFacturacionCargada == true
               && x.IdEmpresaReceptora == Empresa.IdEmpresa
               && x.Secuencial==codigo
               );
            }

            


           


            List<DocumentoElectronicoModel> listaDocumentos;

            // Both null and 0 mean all document types.
            if (idTipoDocumento != null && idTipoDocumento != 0)
            {
                listaDocumentosSql = listaDocumentosSql.Where(x => x.IdTipoDocumento == idTipoDocumento);
            }

            // Both null and 0 mean all persons.
            if(idPersona != null && idPersona != 0)
            {
                listaDocumentosSql = listaDocumentosSql.Where(x => x.IdPersona == idPersona);
            }

             // Runs the SQL. DireccionMatriz and DireccionSucursal both come from the company
             // address. NombrePersona joins the RUC and business name with a space. A missing
             // DiasCredito becomes 0. Ordering uses the creation day only, so documents created on
             // the same day have no defined order among themselves.
             listaDocumentos = listaDocumentosSql
                    .Select(x => new DocumentoElectronicoModel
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
                        DiasCredito = x.DiasCredito ?? 0,
                        FechaRegistro = x.FechaCreacion.Value,
                        PorcentajeDescuento = x.PorcentajeDescuento,
                        TotalDescuento = x.ComprobantevDescuentoTotal,
                        FechaAnulacion = x.FechaAnulacion,
                        DocAnulado = x.DocAnulado,
                        DocCobrado = x.DocCobrado,
                        FechaCobro = x.FechaCobrado,
                        FechaVencimiento=x.FechaVencimiento,
                        MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                        MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                        MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                        MensajeErrorDocRide = x.MensajeErrorDocRide,
                        MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                        MensajeErrorocFirmado = x.MensajeErrorocFirmado,
                        RUC=x.Empresa.Ruc

                    })
                    .OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();


            // The status filter runs in memory on the materialized list and needs an exact label
            // match. "Documentos Totales", any unknown label and an empty label all leave the list
            // unchanged.
            if (!string.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {

                    case "Documentos Emitidos":
                        listaDocumentos = listaDocumentos.Where(x =>
                        {
                            // A document whose authorization flag is null never counts as issued,
                            // even if it is neither annulled nor collected.
                            if (x.DocAutorizado != null)
                            {
                                return (bool)x.DocAutorizado == true
                                && x.DocAnulado == false
                                && x.DocCobrado == false;
                            }

                            return false;
                        }).ToList();
                        break;
                    case "Documentos Pendientes":
                        // Pending covers both a null and a false authorization flag, as long as
                        // the document is neither annulled nor collected. These are exactly the
                        // rows the issued filter rejects among those two states.
                        listaDocumentos = listaDocumentos.Where(x => ((x.DocAutorizado == null ||
                        x.DocAutorizado == false) && x.DocAnulado == false && x.DocCobrado == false)
                        ).ToList();
                        break;
                    case "Documentos Anulados":
                        // Annulled and collected do not exclude each other, so a document with
                        // both flags true appears under either label.
                        listaDocumentos = listaDocumentos.Where(x =>
                        x.DocAnulado == true
                        ).ToList();
                        break;
                    case "Documentos Cobrados":
                        listaDocumentos = listaDocumentos.Where(x =>
                       x.DocCobrado == true
                       ).ToList();
                        break;
                    case "Documentos Totales":
                        listaDocumentos = listaDocumentos.ToList();
                        break;
                    default:
                        break;
                }
            }

            // Issues one detail query per document and one Find per detail line. The cost
            // therefore grows with the number of documents and lines returned.
            foreach (var documento in listaDocumentos)
            {
                var detalles = _context.DocumentoDetalles.Where(x => x.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
                if (detalles != null)
                {
                    foreach (var orden in detalles)
                    {

                        ItemDocumentCabeceraModel newItem = new ItemDocumentCabeceraModel();

                        // A detail whose product cannot be found is skipped, so the document's
                        // Items can hold fewer entries than it has detail rows.
                        var producto = _context.Productos.Find(orden.IdProducto);

                        if (producto != null)
                        {
                            newItem.IdDocumentoCabecera = orden.IdDocumentoCabecera;
                            newItem.IdProducto = (long)orden.IdProducto;
                            // If Cantidad is a decimal or double, Convert.ToInt32 rounds it to the
                            // nearest integer with halves going to even. For example, 2.5 becomes
                            // 2 and 3.5 becomes 4.
                            newItem.Cantidad = Convert.ToInt32(orden.Cantidad);
                            newItem.Precio = orden.Precio;
                            newItem.Descuento = orden.Descuento;
                            newItem.Subtotal = orden.SubTotal;
                            newItem.Total = orden.Total;
                            newItem.NombreProducto = producto.Nombre;

                            documento.Items.Add(newItem);
                        }
                    }

                }
            }


            // Adds at most one error entry to each document, chosen by the priority order in
            // ObtenerErroresDocumentos.
            ObtenerErroresDocumentos(listaDocumentos);

            return listaDocumentos;

        }


        /// <summary>
        /// Appends the first failing step of a single document to its ErroresDocumentos and returns
        /// that list. Checks run in a fixed order: email, authorization, reception, RIDE, XML, then
        /// signature. A step counts only when its message is non-empty and its flag is explicitly
        /// false, and a null flag skips the step. For example, failed authorization plus failed
        /// RIDE adds only the authorization entry.
        /// </summary>
        public List<ErroresDocumentos> ObtenerErroresDocumento(DocumentoElectronicoModel doc)
        {
            if (doc != null)
            {
                List<ErroresDocumentos> lista = new List<ErroresDocumentos>();
                // This first instance is used only by the email branch; each later branch creates
                // its own.
                ErroresDocumentos item = new ErroresDocumentos();

                if ((!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado)))
                {
                    if (doc.DocEnviar != null && doc.DocEnviar == false)
                    {
                        item.TipoError = "Envio Correo";
                        item.Error = doc.MensajeErrorCorreoEnviado;
                        doc.ErroresDocumentos.Add(item);

                        // Returning here stops the later checks, so one call adds at most one
                        // entry. Calling again on the same document appends a duplicate.
                        return doc.ErroresDocumentos;
                    }
                }
                if ((!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado)))
                {
                    if (doc.DocAutorizado != null && doc.DocAutorizado == false)
                    {
                        item = new ErroresDocumentos();
                        item.TipoError = "Autorización Documento";
                        item.Error = doc.MensajeErrorDocAutorizado;
                        doc.ErroresDocumentos.Add(item);

                        return doc.ErroresDocumentos;
                    }
                }
                if ((!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido)))
                {
                    if (doc.DocRecibido != null && doc.DocRecibido == false)
                    {
                        item = new ErroresDocumentos();

                        item.TipoError = "Recepción Documento";
                        item.Error = doc.MensajeErrorDocRecibido;

                        doc.ErroresDocumentos.Add(item);

                        return doc.ErroresDocumentos;
                    }
                }
                if ((!string.IsNullOrEmpty(doc.MensajeErrorDocRide)))
                {
                    if (doc.DocRide != null && doc.DocRide == false)
                    {
                        item = new ErroresDocumentos();
                        item.TipoError = "Error Ride";
                        item.Error = doc.MensajeErrorDocRide;
                        doc.ErroresDocumentos.Add(item);

                        return doc.ErroresDocumentos;
                    }
                }
                if ((!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado)))
                {
                    if (doc.DocXmlGenerado != null && doc.DocXmlGenerado == false)
                    {
                        item = new ErroresDocumentos();
                        item.TipoError = "Error generación XML";
                        item.Error = doc.MensajeErrorDocXmlGenerado;
                        doc.ErroresDocumentos.Add(item);

                        return doc.ErroresDocumentos;
                    }
                }
                if ((!string.IsNullOrEmpty(doc.MensajeErrorocFirmado)))
                {
                    // The last check has no early return and falls through to the shared return
                    // below.
                    if (doc.DocFirmado != null && doc.DocFirmado == false)
                    {
                        item = new ErroresDocumentos();
                        item.TipoError = "Error firma documento";
                        item.Error = doc.MensajeErrorocFirmado;
                        doc.ErroresDocumentos.Add(item);
                    }
                }
            }
            // A null document yields a new empty list that is not attached to anything.
            return doc != null ? doc.ErroresDocumentos : new List<ErroresDocumentos>();
        }

        /// <summary>
        /// Per-document version of the same rule as ObtenerErroresDocumento, applied to every item
        /// in the list. The continue statements stop after the first failing step of each document,
        /// in the order email, authorization, reception, RIDE, XML, signature. Running it twice on
        /// the same list appends every entry a second time.
        /// </summary>
        public void ObtenerErroresDocumentos(List<DocumentoElectronicoModel> documentos)
        {
            foreach (var item in documentos)
            {
                // The instance created here is used only by the email branch. The later branches
                // replace it so that each added entry is a distinct object.
                ErroresDocumentos erroresDocumentos = new ErroresDocumentos();



                if ((!string.IsNullOrEmpty(item.MensajeErrorCorreoEnviado)))
                {
                    if (item.DocEnviar != null && item.DocEnviar == false)
                    {
                        erroresDocumentos.TipoError = "Envio Correo";
                        erroresDocumentos.Error = item.MensajeErrorCorreoEnviado;
                        item.ErroresDocumentos.Add(erroresDocumentos);

                        continue;
                    }
                }
                if((!string.IsNullOrEmpty(item.MensajeErrorDocAutorizado))){
                    if(item.DocAutorizado != null && item.DocAutorizado == false)
                    {
                        erroresDocumentos = new ErroresDocumentos();

                        erroresDocumentos.TipoError = "Autorización Documento";

                        erroresDocumentos.Error = item.MensajeErrorDocAutorizado;

                        item.ErroresDocumentos.Add(erroresDocumentos);

                        continue;


                    }
                }
                if((!string.IsNullOrEmpty(item.MensajeErrorDocRecibido)))
                {
                    if(item.DocRecibido != null && item.DocRecibido == false)
                    {
                        erroresDocumentos = new ErroresDocumentos();

                        erroresDocumentos.TipoError = "Recepción Documento";

                        erroresDocumentos.Error = item.MensajeErrorDocRecibido;

                        item.ErroresDocumentos.Add(erroresDocumentos);

                        continue;


                    }
                }
                if ((!string.IsNullOrEmpty(item.MensajeErrorDocRide)))
                {
                    if (item.DocRide != null && item.DocRide == false)
                    {
                        erroresDocumentos = new ErroresDocumentos();

                        erroresDocumentos.TipoError = "Error Ride";

                        erroresDocumentos.Error = item.MensajeErrorDocRide;

                        item.ErroresDocumentos.Add(erroresDocumentos);

                        continue;


                    }
                }
                if ((!string.IsNullOrEmpty(item.MensajeErrorDocXmlGenerado)))
                {
                    if (item.DocXmlGenerado != null && item.DocXmlGenerado == false)
                    {
                        erroresDocumentos = new ErroresDocumentos();

                        erroresDocumentos.TipoError = "Error generación XML";

                        erroresDocumentos.Error = item.MensajeErrorDocXmlGenerado;

                        item.ErroresDocumentos.Add(erroresDocumentos);

                        continue;


                    }
                }
                // The signature check comes last, so it has no continue and the loop simply moves
                // to the next document.
                if ((!string.IsNullOrEmpty(item.MensajeErrorocFirmado)))
                {
                    if (item.DocFirmado != null && item.DocFirmado == false)
                    {
                        erroresDocumentos = new ErroresDocumentos();

                        erroresDocumentos.TipoError = "Error firma documento";

                        erroresDocumentos.Error = item.MensajeErrorocFirmado;

                        item.ErroresDocumentos.Add(erroresDocumentos);


                    }
                }


            }
        }


        /// <summary>
        /// Counts the list with the same predicates as the status labels in
        /// ListarOrdenesPorEmpresa; NumDocsNoEnviados matches the pending label. The groups can
        /// overlap: an annulled and collected document counts in both groups, and the expiry count
        /// ignores status entirely. Expiry here compares FechaVencimiento with the current local
        /// time, unlike GetListaCaducados, which uses the billing order's maximum date.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoElectronicoModel> listaDocumentos)
        {
            return new DocumentosElectronicosConteoPorGrupoModel()
            {
                NumDocsEmitidos = listaDocumentos
                    .Where(x => { if (x.DocAutorizado != null)
                        {
                            return (bool)x.DocAutorizado == true
                            && x.DocAnulado == false
                            && x.DocCobrado == false;
                        }

                        return false;

                    }).Count(),

                NumDocsNoEnviados = listaDocumentos
                    .Where(x => (x.DocAutorizado == null || x.DocAutorizado == false) && x.DocAnulado == false
                                    && x.DocCobrado == false).Count(),

                NumDocsAnulados = listaDocumentos
                    .Where(x => x.DocAnulado == true).Count(),

                NumDocsCobrados = listaDocumentos
                    .Where(x => x.DocCobrado == true).Count(),

                NumOrdenesCaducadas = listaDocumentos
                    .Where(x => x.FechaVencimiento<DateTime.Now).Count()
               
            };
        }


        /// <summary>
        /// Returns the documents from listaCad that were generated from a billing-order row whose
        /// maximum billing date has passed and that are not authorized. Only the ids of the input
        /// are used; every field is reloaded from the database. The result omits the error messages
        /// and the RUC.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> GetListaCaducados(List<DocumentoElectronicoModel> listaCad)
        {

            // Contains over this array becomes an IN list in SQL, so its size grows with the input
            // list.
            var arrayIds = listaCad.Select(x=>x.IdDocumentoCabecera).ToArray();

            // This SQL filter requires a maximum billing date earlier than now. The day-based
            // check in the loop below is stricter than this one.
            var filasOrden = _context.FilasOrdenFacturacions
                                     .Where(x => arrayIds.Contains(x.IdDocumentoGenerado) && x.OrdenFacturacion.FechaMaximaFacturacion<DateTime.Now)
                                     .Select(x => x.IdDocumentoGenerado).ToList();
            var aux = new List<DocumentoElectronicoModel>();

            // DocAutorizado != true keeps both false and null flags. ToList reads all headers
            // first, so the lookup queries inside the loop run after this reader has closed.
            foreach (var item in _context.DocumentoCabecera.Where(x=>x.DocAutorizado!=true && filasOrden.Contains(x.IdDocumentoCabecera)).ToList())
            {
                // Looks up the billing-order row again for each document and takes the first
                // match, which issues one extra query per header.
                var date = _context.FilasOrdenFacturacions
                                     .FirstOrDefault(c => c.IdDocumentoGenerado == item.IdDocumentoCabecera).OrdenFacturacion.FechaMaximaFacturacion;
                // Builds 23:59 on the maximum billing day and compares it with today's midnight,
                // so a document qualifies only from the day after that date. For example, a
                // maximum date on day D gives hora D 23:59. On day D+1 at 10:00, date.Date is D+1
                // 00:00, hora is not later, and the document is added. On day D itself it is not.
                date = date.Date;
                date = date.AddHours(23);
                var hora = date.AddMinutes(59);
                date = DateTime.Now;
                if (hora <= date.Date)
                {

                    // The projection is built in memory from the loaded entities, so each
                    // navigation property it reads has to be available on the entity.
                    aux.Add(new DocumentoElectronicoModel()
                    {
                        ClaveAccesoXML = item.ClaveAccesoXML,
                        IdDocumentoCabecera = item.IdDocumentoCabecera,
                        IdTipoDocumento = item.IdTipoDocumento,
                        IdEmpresa = item.IdEmpresa,
                        IdEstablecimiento = item.IdEstablecimiento,
                        IdPuntoVenta = item.IdPuntoVenta,
                        IdPersona = item.IdPersona,
                        Descripcion = item.Descripcion,
                        FechaEmision = item.FechaEmision,
                        DireccionMatriz = item.Empresa.Direccion,
                        DireccionSucursal = item.Empresa.Direccion,
                        Info1Direccion = item.Info1Direccion,
                        Info2Email = item.Info2Email,
                        IdFormaPago = item.IdFormaPago,
                        Secuencial = item.Secuencial,
                        ComprobantevSubtotal = item.ComprobantevSubtotal,
                        ComprobantevIvatotal = item.ComprobantevIvatotal,
                        ComprobantevSubtotal0 = item.ComprobantevSubtotal0,
                        ComprobantevTotal = item.ComprobantevTotal,
                        NumDocumento = item.NumDocumento,
                        NombrePersona = item.Persona.Ruc + " " + item.Persona.RazonSocial,
                        TipoDocumento = item.TipoDocumento.Nombre,
                        DocAutorizado = item.DocAutorizado,
                        DocEnviar = item.DocEnviar,
                        DocFirmado = item.DocFirmado,
                        DocRecibido = item.DocRecibido,
                        DocRide = item.DocRide,
                        DiasCredito = item.DiasCredito ?? 0,
                        FechaRegistro = item.FechaCreacion.Value,

                        PorcentajeDescuento = item.PorcentajeDescuento,
                        TotalDescuento = item.ComprobantevDescuentoTotal,

                        FechaAnulacion = item.FechaAnulacion,
                        DocAnulado = item.DocAnulado,
                        DocCobrado = item.DocCobrado,
                        FechaCobro = item.FechaCobrado,
                        FechaVencimiento=item.FechaVencimiento,
                    });

                }
            }

            return aux;

        }

        /// <summary>
        /// Lists active documents issued by the user's company (IdEmpresa, not the receiving
        /// company used above), together with names from related entities. Any failure, including a
        /// user without an active company link, is logged and turns into a null return, so callers
        /// must handle null.
        /// </summary>
        public ListarDocumentosViewModel ListarOrdenesFacturasPorEmpresa()
        {

            try
            {
                ListarDocumentosViewModel resultado = new ListarDocumentosViewModel();

                long IdUsuario = _currentUser.Identity.GetUserId<long>();

                UsuariosxEmpresa empresa = _context.UsuariosxEmpresas
                    .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                var Empresa = _context.Empresas
                  .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                // The query runs here. The projection below happens in memory, which is why
                // null-conditional access on navigation properties is allowed in it.
                var listaDocumentos = _context.DocumentoCabecera
               .Where(c => c.Activo == true && c.ClaveAccesoXML != "" && c.IdEmpresa == empresa.IdEmpresa).ToList();

                if (listaDocumentos != null)
                {
                    // Names and codes from missing relations come out null instead of throwing.
                    // FechaEmision2 carries the emission date as a fixed yyyy-MM-dd string.
                    resultado.Documentos = listaDocumentos.Select(c => new ItemDocumentosViewModel
                    {

                        IdDocumentoCabecera = c.IdDocumentoCabecera,
                        IdTipoDocumento = c.IdTipoDocumento,
                        IdEmpresa = c.IdEmpresa,
                        NombreEmpresa = c.Empresa?.NombreComercial,
                        IdEstablecimiento = c.IdEstablecimiento,
                        CodigoEstablecimiento = c.Establecimiento?.Codigo,
                        IdPuntoVenta = c.IdPuntoVenta,
                        CodigoPuntoVenta = c.PuntoVenta?.Codigo,
                        FechaEmision = c.FechaEmision,
                        FechaEmision2 = c.FechaEmision.ToString("yyyy-MM-dd"),
                        IdPersona = c.IdPersona,
                        NombrePersona = c.Persona?.NombreComercial,
                        Descripcion = c.Descripcion,
                        FechaVencimiento = c.FechaVencimiento,
                        DireccionMatriz = c.DireccionMatriz,
                        DireccionSucursal = c.DireccionSucursal,
                        NumDocumento = c.NumDocumento,
                        Info1Direccion = c.Info1Direccion,
                        Info2Email = c.Info2Email,
                        IdFormaPago = c.IdFormaPago,
                        NombreFormaPago = c.FormaPago?.Nombre,
                        ClaveAccesoXML = c.ClaveAccesoXML,
                        Secuencial = c.Secuencial,
                        ComprobantevSubtotal = c.ComprobantevSubtotal,
                        ComprobantevIvatotal = c.ComprobantevIvatotal,
                        ComprobantevSubtotal0 = c.ComprobantevSubtotal0,
                        ComprobantevTotal = c.ComprobantevTotal
                        


                    }).ToList();


                }
               

                return resultado;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                // Callers get null rather than an empty model on failure; only the message reaches
                // the log.
                return null;
            }
        }




    }
}
