/*
 * Creates, edits, lists, voids, marks as collected and downloads debit notes for the company
 * linked to a user, and computes per-item and per-document tax subtotals. A debit note is a
 * NotaDebitoCabecera header, optionally with NotaDebitoDetalle lines. Every method works through
 * one shared EF context and finds the company through the active UsuariosxEmpresas row, for either
 * the request user or a passed user id. Creation builds the header's Secuencial from the
 * establishment code, the point-of-sale code and the SecuenciaDocumentos counter, then increments
 * that counter. The listing methods project headers, attach product lines and then call
 * ObtenerErroresDocumentos; GetConteoDocumentos reads the errors that call fills in.
 */
using AgricolaData;
using AgricolaData.Entities;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Jalvotec.Models.DocumentosElectronicosNotaDebito;
using Jalvotec.Models.General;
using Jalvotec.Models.NotaCredito;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Jalvotec.Logic.DocumentosNotaDebito
{
    /// <summary>
    /// Service class for debit notes. Each instance owns its own context and captures the request
    /// user when it is built, so an instance belongs to a single HTTP request.
    /// </summary>
    public class DocumentosNotaDebitoClient
    {

        #region Definitioncs


        /// <summary>
        /// Logger taken from the "AppDomainLog" target. Each catch block writes only the exception
        /// message here, not the stack trace.
        /// </summary>
        private Logger _logger;

        /// <summary>
        /// Context shared by every method of this instance. Entities loaded in one call stay
        /// tracked for later calls on the same instance, and SaveChanges in any method flushes
        /// every pending change on it.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Request principal captured in the constructor. The methods that take no user id read the
        /// numeric user id and the name from it.
        /// </summary>
        private IPrincipal _currentUser;
        /// <summary>
        /// Catalog client used only by CalcularSubtotalProducto to load the company's products.
        /// </summary>
        private CatalogosClient  catalogosClient;

        /// <summary>
        /// Reads HttpContext.Current.User, so the constructor needs a live HTTP request. Outside
        /// one, HttpContext.Current is null and construction throws.
        /// </summary>
        public DocumentosNotaDebitoClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
            catalogosClient = new CatalogosClient();
        }


        /// <summary>
        /// Inserts a debit note header for the current user's company, advances the document
        /// sequence and adds one detail row per model item, all in one transaction. It returns null
        /// when the model, the user-company link or the company is missing. Validation failures and
        /// exceptions return the same model with Exitoso false and Mensaje set. On success it
        /// returns the model with the new header id.
        /// </summary>
        public NotaDebitoModel CrearNotaDebito(NotaDebitoModel modelo)
        {
            // If the method leaves before Commit, by an early return or through the catch block,
            // disposing the uncommitted transaction at the end of the using scope rolls it back.
            using var transaccion = _context.Database.BeginTransaction();
            try
            {
                // These three early exits return null, not a model with a message, so callers must
                // check for null before reading Exitoso.
                if (modelo == null)
                    return null;

                // The first active UsuariosxEmpresas row for the user decides the company. A user
                // linked to several companies gets whichever row the database returns first.
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                if (usuarioEmpresa == null)
                    return null;

                var Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();

                if (Empresa == null)
                    return null;

                // Persona may be null here. It is read only further down, and only when
                // modelo.IdPersona is positive.
                var Persona = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona).FirstOrDefault();

                // The debit-note document type is found by its exact name and the DocumentoSri
                // flag, so the name in the TipoDocumentos table must match this literal, accent
                // included.
                var tipoDocumento = _context.TipoDocumentos.Where(c => c.Activo && c.Nombre == "Nota de débito" && c.DocumentoSri == true).FirstOrDefault();

                // Loaded but not used in this method until the detail loop, where every line gets
                // this unit of measure.
                var Unidad = _context.UnidadMedidas.Where(c => c.Activo && c.Nombre == "Unidad").FirstOrDefault();

                var establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento).FirstOrDefault();

                // The point of sale is matched by id alone, without the Activo or company
                // conditions used for the establishment above.
                var puntoVenta = _context.PuntoVentas.Where(c => c.IdPuntoVenta == modelo.IdPuntoVenta).FirstOrDefault();

                var Impuesto = _context.Impuestos.Where(c => c.Activo && c.IdImpuesto == modelo.IdImpuesto).FirstOrDefault();

                // The sequence row is keyed by company, document type, establishment and point of
                // sale, so it reads ids from the rows loaded above and must run after them.
                var SecuenciaDocumentos = _context.SecuenciaDocumentos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                && c.IdPuntoVenta == puntoVenta.IdPuntoVenta).FirstOrDefault();


                // A missing sequence is reported before a missing establishment or point of sale,
                // so the message returned depends on the order of these checks.
                if (SecuenciaDocumentos == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia seleccionada no es valida.";
                    return modelo;
                }


                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }

                if (puntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (SecuenciaDocumentos == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                if (Impuesto == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, debe seleccionar un impuesto a aplicar.";
                    return modelo;
                }




                // Builds the new header from the model and the company. FechaVencimiento copies
                // FechaEmision, and both address fields take the company's single Direccion.
                var NotaDebitoCabecera = new NotaDebitoCabecera();
                NotaDebitoCabecera.FechaEmision = modelo.FechaEmision;
                NotaDebitoCabecera.Descripcion = modelo.Descripcion;
                NotaDebitoCabecera.FechaVencimiento = modelo.FechaEmision;
                NotaDebitoCabecera.DireccionMatriz = Empresa.Direccion;
                NotaDebitoCabecera.DireccionSucursal = Empresa.Direccion;
                NotaDebitoCabecera.Info1Direccion = modelo.Info1Direccion;
                // New notes start with every electronic-processing flag false: not generated as
                // XML, not signed, not authorized, not sent.
                NotaDebitoCabecera.DocFirmado = false;
                NotaDebitoCabecera.DocAutorizado = false;
                NotaDebitoCabecera.DocEnviar = false;
                NotaDebitoCabecera.DocXmlGenerado = false;
                NotaDebitoCabecera.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                NotaDebitoCabecera.PorcentajeDescuento = modelo.PorcentajeDescuento;
                NotaDebitoCabecera.Descripcion = modelo.Descripcion;
                NotaDebitoCabecera.IdImpuesto = modelo.IdImpuesto;

                // The access key of the modified document is stored empty. Only its secuencial,
                // reason and amount come from the model.
                NotaDebitoCabecera.DocumentoModificaClaveAccesoXML = "";

                NotaDebitoCabecera.DocumentoModificaSecuencial = modelo.SecuencialComprobanteRelacionado;
                NotaDebitoCabecera.DocumentoModificaRazonModificacion = modelo.DocumentoModificaRazonModificacion;
                NotaDebitoCabecera.DocumentoModificaValorModificacion = modelo.DocumentoModificaValorModificacion;


                // Foreign keys are copied only when the looked-up id is positive. Otherwise the
                // property keeps its default.
                if (Empresa != null && Empresa.IdEmpresa > 0)
                {
                    NotaDebitoCabecera.IdEmpresa = Empresa.IdEmpresa;
                }

                if (tipoDocumento.IdTipoDocumento > 0)
                {
                    NotaDebitoCabecera.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                }

                // Checks the model's IdPersona but copies the id from the loaded Persona row, so
                // an id with no active person fails at this line and ends in the catch block.
                if (modelo.IdPersona > 0)
                {
                    NotaDebitoCabecera.IdPersona = Persona.IdPersona;
                }

                if (establecimiento.IdEstablecimiento > 0)
                {
                    NotaDebitoCabecera.IdEstablecimiento = establecimiento.IdEstablecimiento;
                }

                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                {
                    NotaDebitoCabecera.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                }



                NotaDebitoCabecera.Info2Email = modelo.Info2Email;
                NotaDebitoCabecera.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // Formats the sequence as establishment code, point-of-sale code and a nine-digit
                // zero-padded counter. For example, codes 001 and 002 with counter 42 give
                // 001-002-000000042. The counter is read before it is incremented below, so this
                // note takes the current value.
                NotaDebitoCabecera.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + SecuenciaDocumentos.SecuenciaDocumento.ToString("D9");

                // These totals come from the model but are overwritten by the tax calculation
                // further down. ComprobantevTotal is the only one that keeps the model's value.
                NotaDebitoCabecera.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                NotaDebitoCabecera.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                NotaDebitoCabecera.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                NotaDebitoCabecera.ComprobantevTotal = modelo.ComprobantevTotal;

                NotaDebitoCabecera.Activo = true;
                NotaDebitoCabecera.FechaCreacion = DateTime.Now;
                // The header records the fixed creator "SYSTEM", while the detail rows below
                // record the request user's name.
                NotaDebitoCabecera.UsuarioCreacion = "SYSTEM";


                // The first SaveChanges inserts the header so that the database-generated
                // IdNotaDebitoCabecera is available, both for the sequence increment and for the
                // detail rows.
                _context.NotaDebitoCabeceras.Add(NotaDebitoCabecera);
                _context.SaveChanges();

                if (NotaDebitoCabecera.IdNotaDebitoCabecera > 0)
                {
                    // Advances the counter only after the header has an id, so the next note for
                    // the same sequence gets the next number. Both writes share the transaction.
                    SecuenciaDocumentos.SecuenciaDocumento = SecuenciaDocumentos.SecuenciaDocumento + 1;
                    _context.SaveChanges();
                }

                decimal ivatotal = 0;
                decimal subtotal0total = 0;
                decimal subtotal12total = 0;

                // Only the single DocumentoModificaValorModificacion amount is taxed. A null or
                // zero rate books it as the 0% subtotal, and rate 12 books it as the 12% subtotal
                // plus IVA. Any other rate leaves all three totals at zero.
                if (Impuesto.Tarifa == null || Impuesto.Tarifa == 0)
                {
                    subtotal0total = modelo.DocumentoModificaValorModificacion ?? 0;
                }
                else if (Impuesto.Tarifa == 12)
                {
                    subtotal12total = modelo.DocumentoModificaValorModificacion ?? 0;
                    // For example, an amount of 50.00 at rate 12 gives subtotal12total 50.00 and
                    // ivatotal 50.00 × 12 / 100 = 6.00.
                    ivatotal = (subtotal12total * 12 / 100);

                }

                NotaDebitoCabecera.ComprobantevIvatotal = ivatotal;
                NotaDebitoCabecera.ComprobantevSubtotal0 = subtotal0total;
                NotaDebitoCabecera.ComprobantevSubtotal12 = subtotal12total;
                // Subtotal and subtotal-without-tax are both the sum of the two buckets; only one
                // of the buckets can be nonzero. These header changes are tracked and written by
                // the final SaveChanges.
                NotaDebitoCabecera.ComprobantevSubtotal = (subtotal0total + subtotal12total);
                NotaDebitoCabecera.ComprobantevSubSinImpuesto = (subtotal0total + subtotal12total);

                // One detail row per item in the model, linked to the header id obtained above. An
                // empty Items list inserts no lines, but the header and sequence change are still
                // committed.
                foreach (var item in modelo.Items)
                {
                    NotaDebitoDetalle nDetalle = new NotaDebitoDetalle();
                    nDetalle.IdNotaDebitoCabecera = NotaDebitoCabecera.IdNotaDebitoCabecera;
                    nDetalle.IdProducto = item.IdProducto;
                    // Uses the given quantity when positive. Otherwise it derives one from
                    // Subtotal / Precio when the price is positive, or falls back to 0. For
                    // example, quantity 0, subtotal 25 and price 5 give a quantity of 5.
                    nDetalle.Cantidad = item.Cantidad > 0 ? item.Cantidad : item.Precio > 0 ? item.Subtotal / item.Precio : 0;
                    nDetalle.Descuento = item.Descuento;
                    // Descuento is applied as a fraction, not a percentage. With quantity 5, price
                    // 5 and Descuento 0.1, ValorDescuento is 2.5, SubTotal is 25 and Total is 25 −
                    // 2.5 = 22.5.
                    nDetalle.ValorDescuento = (item.Descuento) * (nDetalle.Cantidad * item.Precio);
                    nDetalle.IdUnidadMedida = Unidad.IdUnidadMedida;
                    nDetalle.Precio = item.Precio;
                    nDetalle.SubTotal = (nDetalle.Cantidad * item.Precio);
                    nDetalle.Total = ((nDetalle.Cantidad * item.Precio)) -
                                    nDetalle.ValorDescuento.Value;
                    nDetalle.DetalleDocumento = "item.DetalleDocumento";
                    nDetalle.Activo = true;
                    nDetalle.FechaCreacion = DateTime.Now;
                    nDetalle.UsuarioCreacion = _currentUser.Identity.Name;

                    _context.NotaDebitoDetalles.Add(nDetalle);
                }

                // One SaveChanges writes all detail rows and the recomputed header totals, and
                // Commit then makes the header, sequence and details permanent together.
                _context.SaveChanges();
                transaccion.Commit();

                // The model is returned to the caller carrying the new header id.
                modelo.IdNotaDebitoCabecera = NotaDebitoCabecera.IdNotaDebitoCabecera;
                modelo.Exitoso = true;

                return modelo;
            }
            catch (Exception ex)
            {

                // Only the message is logged and passed back in Mensaje. The transaction is not
                // committed, so disposal rolls back anything already saved.
                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                return modelo;
            }
        }


        /// <summary>
        /// API variant of CrearNotaDebito. It takes the user id as a parameter instead of reading
        /// the request principal, and has the same null and validation returns. It inserts the
        /// header, advances the sequence and sets the tax totals, but creates no detail rows and
        /// opens no explicit transaction. Each of its three SaveChanges calls is committed on its
        /// own.
        /// </summary>
        public NotaDebitoModel CrearNotaDebitoApi(NotaDebitoModel modelo, long idUsuario)
        {
            try
            {
                if (modelo == null)
                    return null;

                // The first active company link of the given user decides the company, as in the
                // web variant.
                var usuarioEmpresa = _context.UsuariosxEmpresas
                                              .FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);     //obtiene un usuario registrado

                if (usuarioEmpresa == null)
                    return null;

                var Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();

                if (Empresa == null)
                    return null;

                var Persona = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona).FirstOrDefault();

                var tipoDocumento = _context.TipoDocumentos.Where(c => c.Activo && c.Nombre == "Nota de débito" && c.DocumentoSri == true).FirstOrDefault();

                var Unidad = _context.UnidadMedidas.Where(c => c.Activo && c.Nombre == "Unidad").FirstOrDefault();

                var establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa 
                                                                      && c.IdEstablecimiento == modelo.IdEstablecimiento).FirstOrDefault();

                // Unlike the web variant, the point of sale must belong to both the user's company
                // and the selected establishment. This query reads establecimiento, so it runs
                // after that lookup.
                var puntoVenta = _context.PuntoVentas.Where(c => c.IdEmpresa == Empresa.IdEmpresa
                                                            && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                                                            && c.IdPuntoVenta == modelo.IdPuntoVenta).FirstOrDefault();

                var Impuesto = _context.Impuestos.Where(c => c.Activo && c.IdImpuesto == modelo.IdImpuesto).FirstOrDefault();

                var SecuenciaDocumentos = _context.SecuenciaDocumentos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                && c.IdPuntoVenta == puntoVenta.IdPuntoVenta).FirstOrDefault();


                // Same validation order and messages as CrearNotaDebito. The first failing check
                // returns the model with Exitoso false.
                if (SecuenciaDocumentos == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia seleccionada no es valida.";
                    return modelo;
                }


                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }

                if (puntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (SecuenciaDocumentos == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                if (Impuesto == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, debe seleccionar un impuesto a aplicar.";
                    return modelo;
                }



                var NotaDebitoCabecera = new NotaDebitoCabecera();
                NotaDebitoCabecera.FechaEmision = modelo.FechaEmision;
                NotaDebitoCabecera.Descripcion = modelo.Descripcion;
                NotaDebitoCabecera.FechaVencimiento = modelo.FechaEmision;
                NotaDebitoCabecera.DireccionMatriz = Empresa.Direccion;
                NotaDebitoCabecera.DireccionSucursal = Empresa.Direccion;
                NotaDebitoCabecera.Info1Direccion = modelo.Info1Direccion;
                NotaDebitoCabecera.DocFirmado = false;
                NotaDebitoCabecera.DocAutorizado = false;
                NotaDebitoCabecera.DocEnviar = false;
                NotaDebitoCabecera.DocXmlGenerado = false;
                NotaDebitoCabecera.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                NotaDebitoCabecera.PorcentajeDescuento = modelo.PorcentajeDescuento;
                NotaDebitoCabecera.Descripcion = modelo.Descripcion;
                NotaDebitoCabecera.IdImpuesto = modelo.IdImpuesto;

                NotaDebitoCabecera.DocumentoModificaClaveAccesoXML = "";

                NotaDebitoCabecera.DocumentoModificaSecuencial = modelo.SecuencialComprobanteRelacionado;
                NotaDebitoCabecera.DocumentoModificaRazonModificacion = modelo.DocumentoModificaRazonModificacion;
                NotaDebitoCabecera.DocumentoModificaValorModificacion = modelo.DocumentoModificaValorModificacion;


                if (Empresa != null && Empresa.IdEmpresa > 0)
                {
                    NotaDebitoCabecera.IdEmpresa = Empresa.IdEmpresa;
                }

                if (tipoDocumento.IdTipoDocumento > 0)
                {
                    NotaDebitoCabecera.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                }

                if (modelo.IdPersona > 0)
                {
                    NotaDebitoCabecera.IdPersona = Persona.IdPersona;
                }

                if (establecimiento.IdEstablecimiento > 0)
                {
                    NotaDebitoCabecera.IdEstablecimiento = establecimiento.IdEstablecimiento;
                }

                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                {
                    NotaDebitoCabecera.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                }



                NotaDebitoCabecera.Info2Email = modelo.Info2Email;
                NotaDebitoCabecera.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // Same secuencial format: establishment code, point-of-sale code and the
                // nine-digit counter read before its increment.
                NotaDebitoCabecera.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + SecuenciaDocumentos.SecuenciaDocumento.ToString("D9");

                NotaDebitoCabecera.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                NotaDebitoCabecera.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                NotaDebitoCabecera.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                NotaDebitoCabecera.ComprobantevTotal = modelo.ComprobantevTotal;

                NotaDebitoCabecera.Activo = true;
                NotaDebitoCabecera.FechaCreacion = DateTime.Now;
                NotaDebitoCabecera.UsuarioCreacion = "SYSTEM";


                _context.NotaDebitoCabeceras.Add(NotaDebitoCabecera);
                // The header is saved by itself first. If a later step throws, this row and the
                // sequence increment stay in the database.
                _context.SaveChanges();

                if (NotaDebitoCabecera.IdNotaDebitoCabecera > 0)
                {
                    SecuenciaDocumentos.SecuenciaDocumento = SecuenciaDocumentos.SecuenciaDocumento + 1;
                    _context.SaveChanges();
                }

                // Same tax split as CrearNotaDebito: a null or zero rate goes to the 0% bucket,
                // rate 12 goes to the 12% bucket plus 12% IVA, and any other rate leaves zeros.
                decimal ivatotal = 0;
                decimal subtotal0total = 0;
                decimal subtotal12total = 0;

                if (Impuesto.Tarifa == null || Impuesto.Tarifa == 0)
                {
                    subtotal0total = modelo.DocumentoModificaValorModificacion ?? 0;
                }
                else if (Impuesto.Tarifa == 12)
                {
                    subtotal12total = modelo.DocumentoModificaValorModificacion ?? 0;
                    ivatotal = (subtotal12total * 12 / 100);

                }

                NotaDebitoCabecera.ComprobantevIvatotal = ivatotal;
                NotaDebitoCabecera.ComprobantevSubtotal0 = subtotal0total;
                NotaDebitoCabecera.ComprobantevSubtotal12 = subtotal12total;
                NotaDebitoCabecera.ComprobantevSubtotal = (subtotal0total + subtotal12total);
                NotaDebitoCabecera.ComprobantevSubSinImpuesto = (subtotal0total + subtotal12total);

                // Writes the recomputed totals onto the already inserted header.
                _context.SaveChanges();

                modelo.IdNotaDebitoCabecera = NotaDebitoCabecera.IdNotaDebitoCabecera;
                modelo.Exitoso = true;

                return modelo;
            }
            catch (Exception ex)
            {

                // Returns the model with the exception message. Rows saved before the failure are
                // not undone.
                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                return modelo;
            }
        }


        /// <summary>
        /// Lists the current user's company's active debit notes, newest emission date first, each
        /// with its product lines and error summaries. Database filters apply first; the state
        /// filter named by tipoSeleccion then runs in memory on the loaded list.
        /// </summary>
        public IEnumerable<NotaDebitoModel> ListarNotasDebito(DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion,
                                                                string codigo, long? idTipoDocumento = null, long? idPersona = null)
        {
            // If the user has no active company link, empresaxusuario is null and the company
            // lookup throws. This method has no catch block, so the exception reaches the caller.
            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaxusuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            // The base query is limited to active headers of the company. The filters below narrow
            // this IQueryable before anything is read.
            var Resultado = _context.NotaDebitoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            #region Filtros

            // The date range applies only when both ends are given. TruncateTime compares dates
            // without their time part, so a note issued on the end date at any hour is included.
            if (fechaDesde.HasValue && fechaHasta.HasValue)
            {
                Resultado = Resultado.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
            }

            // A real code does not narrow the query; it replaces it with a fresh query on
            // Secuencial, so any date range set above no longer applies. The type and person
            // filters after it still do. The literal "Seleccione un codigo" is treated the same as
            // no code.
            if (!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                Resultado = _context.NotaDebitoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == codigo);
            }

            // A null or zero id means no filter, for both the document type and the person.
            if (idTipoDocumento != null && idTipoDocumento != 0)
            {
                Resultado = Resultado.Where(x => x.IdTipoDocumento == idTipoDocumento);
            }

            if (idPersona != null && idPersona != 0)
            {
                Resultado = Resultado.Where(x => x.IdPersona == idPersona);
            }

            #endregion

            // Projects each header to the model inside the database query, with navigation
            // properties such as TipoDocumento.Nombre, Persona.RazonSocial and
            // Empresa.NumDecimales joined in. Ordering uses only the date part, so notes from the
            // same day have no defined relative order.
            var ResultadoFinal =
                Resultado.Select(x => new NotaDebitoModel()
                {
                    IdNotaDebitoCabecera = x.IdNotaDebitoCabecera,
                    NombreTipoDocumento = x.TipoDocumento.Nombre,
                    IdTipoDocumento = x.IdTipoDocumento,
                    ClaveAccesoXML = x.ClaveAccesoXML,
                    Secuencial = x.Secuencial,
                    IdEmpresa = x.IdEmpresa ?? 0,
                    IdEstablecimiento = x.IdEstablecimiento ?? 0,
                    IdPuntoVenta = x.IdPuntoVenta ?? 0,
                    IdImpuesto = x.IdImpuesto,
                    FechaEmision = x.FechaEmision,
                    FechaAutorizacion = x.FechaAutorizacion,
                    FechaAnulacion = x.FechaAnulacion,
                    FechaCobrado = x.FechaCobrado,
                    FechaEntrega = DateTime.Now,
                    FechaRegistro = DateTime.Now,
                    NombrePersona = x.Persona.RazonSocial,
                    IdPersona = x.IdPersona,
                    DocumentoModificaValorModificacion = x.DocumentoModificaValorModificacion,
                    DocumentoModificaRazonModificacion = x.DocumentoModificaRazonModificacion,
                    IdTipoDocumentoRelacionado = x.IdTipoDocumentoModifica,
                    SecuencialComprobanteRelacionado = x.DocumentoModificaSecuencial,
                    FechaEmisionComprobanteRelacionado = DateTime.Now,
                    ClaveAccesoComprobanteRelacionado = x.DocumentoModificaClaveAccesoXML,
                    ComprobanteModificadoMotivoModificacion = x.DocumentoModificaRazonModificacion,
                    Descripcion = x.Descripcion,
                    DireccionMatriz = x.DireccionMatriz,
                    DireccionSucursal = x.DireccionSucursal,
                    NumDocumento = x.NumDocumento,
                    Info1Direccion = x.Info1Direccion,
                    Info2Email = x.Info2Email,

                    DocXmlGenerado = x.DocXmlGenerado,
                    DocFirmado = x.DocFirmado,
                    DocRecibido = x.DocRecibido,
                    DocAutorizado = x.DocAutorizado,
                    DocRide = x.DocRide,
                    DocEnviar = x.DocEnviar,
                    DocAnulado = x.DocAnulado,
                    DocCobrado = x.DocCobrado,
                    pathDocXmlGenerado = x.pathDocXmlGenerado,
                    pathDocFirmado = x.pathDocFirmado,
                    pathDocRecibido = x.pathDocRecibido,
                    pathDocAutorizado = x.pathDocAutorizado,
                    pathDocRide = x.pathDocRide,
                    Mensaje = "",
                    Exitoso = true,
                    PorcentajeDescuento = x.PorcentajeDescuento,
                    TotalDescuento = 0,
                    NumeroDecimales = x.Empresa.NumDecimales ?? 0,
                    MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                    MensajeErrorocFirmado = x.MensajeErrorocFirmado,
                    MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                    MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                    MensajeErrorDocRide = x.MensajeErrorDocRide,
                    MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado

                }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaEmision)).ToList();

            #region Estado


            // State filters run on the in-memory list. An empty tipoSeleccion, or a value matching
            // no case, leaves the list unfiltered.
            if (!string.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    // Emitted means authorized and neither voided nor collected. Pending means not
                    // authorized, counting a null flag as not authorized, and neither voided nor
                    // collected.
                    case "Documentos Emitidos":
                        ResultadoFinal = ResultadoFinal.Where(x => x.DocAutorizado == true && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;
                    case "Documentos Pendientes":
                        ResultadoFinal = ResultadoFinal.Where(x => (x.DocAutorizado == false || x.DocAutorizado == null) && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;
                    case "Documentos Anulados":
                        ResultadoFinal = ResultadoFinal.Where(x => x.DocAnulado).ToList();
                        break;
                    case "Documentos Cobrados":
                        ResultadoFinal = ResultadoFinal.Where(x => x.DocCobrado).ToList();
                        break;
                    // "Documentos Totales" keeps every document; the call only builds a new list.
                    case "Documentos Totales":
                        ResultadoFinal = ResultadoFinal.ToList();
                        break;

                }
            }

            #endregion

            // Detail rows are loaded with one query per document, and each row's product with one
            // Find, so the number of queries grows with documents and lines. Detail rows are read
            // whether or not they are active.
            foreach (var doc in ResultadoFinal)
            {
                var items = _context.NotaDebitoDetalles.Where(x => x.IdNotaDebitoCabecera == doc.IdNotaDebitoCabecera).ToList();


                foreach (var item in items)
                {
                    ItemNotaDebitoModel detalleModel = new ItemNotaDebitoModel();

                    // A line whose product cannot be found is left out of Items rather than
                    // reported.
                    var producto = _context.Productos.Find(item.IdProducto);
                    if (producto == null)
                        continue;

                    detalleModel.IdNotaDebitoCabecera = item.IdNotaDebitoCabecera;
                    detalleModel.IdProducto = item.IdProducto ?? 0;
                    // Convert.ToInt32 on a decimal rounds to the nearest integer, with halves
                    // going to the even one. A quantity of 2.5 shows as 2 and 3.5 as 4.
                    detalleModel.Cantidad = Convert.ToInt32(item.Cantidad);
                    detalleModel.NombreProducto = producto.Nombre;
                    doc.Items.Add(detalleModel);
                }
            }

            // Fills ErroresDocumentos on every listed model in place before the list is returned.
            ObtenerErroresDocumentos(ResultadoFinal);

            return ResultadoFinal;
        }

        /// <summary>
        /// API variant of ListarNotasDebito. It takes the user id and a filter object and returns
        /// the documents wrapped in ListarNotasDebitoModel, with the same projection, ordering,
        /// line loading and error summaries, but without the state filter.
        /// </summary>
        public ListarNotasDebitoModel ListarNotasDebitoApi(FiltrosDocumentosElectronicosModel filtros, long idUsuario)
        {
            var ResultadoFinal = new ListarNotasDebitoModel();
            // With no active company link for the user, the company lookup throws. Nothing here
            // catches it.
            var empresaxusuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).FirstOrDefault();
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            var Resultado = _context.NotaDebitoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            #region Filtros

            // Same rules as the web listing. Both ends are needed for the date range, and a real
            // Codigo replaces the query, dropping the date range.
            if (filtros.Desde != null && filtros.Hasta != null)
            {
                Resultado = Resultado.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }

            if (!string.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                Resultado = _context.NotaDebitoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }

            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0)
            {
                Resultado = Resultado.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
            }

            if (filtros.IdPersona != null && filtros.IdPersona != 0)
            {
                Resultado = Resultado.Where(x => x.IdPersona == filtros.IdPersona);
            }

            #endregion
            // Same projection and date-only descending order as ListarNotasDebito.
            ResultadoFinal.Documentos =
                Resultado.Select(x => new NotaDebitoModel()
                {
                    IdNotaDebitoCabecera = x.IdNotaDebitoCabecera,
                    NombreTipoDocumento = x.TipoDocumento.Nombre,
                    IdTipoDocumento = x.IdTipoDocumento,
                    ClaveAccesoXML = x.ClaveAccesoXML,
                    Secuencial = x.Secuencial,
                    IdEmpresa = x.IdEmpresa ?? 0,
                    IdEstablecimiento = x.IdEstablecimiento ?? 0,
                    IdPuntoVenta = x.IdPuntoVenta ?? 0,
                    IdImpuesto = x.IdImpuesto,
                    FechaEmision = x.FechaEmision,
                    FechaAutorizacion = x.FechaAutorizacion,
                    FechaAnulacion = x.FechaAnulacion,
                    FechaCobrado = x.FechaCobrado,
                    FechaEntrega = DateTime.Now,
                    FechaRegistro = DateTime.Now,
                    NombrePersona = x.Persona.RazonSocial,
                    IdPersona = x.IdPersona,
                    DocumentoModificaValorModificacion = x.DocumentoModificaValorModificacion,
                    DocumentoModificaRazonModificacion = x.DocumentoModificaRazonModificacion,
                    IdTipoDocumentoRelacionado = x.IdTipoDocumentoModifica,
                    SecuencialComprobanteRelacionado = x.DocumentoModificaSecuencial,
                    FechaEmisionComprobanteRelacionado = DateTime.Now,
                    ClaveAccesoComprobanteRelacionado = x.DocumentoModificaClaveAccesoXML,
                    ComprobanteModificadoMotivoModificacion = x.DocumentoModificaRazonModificacion,
                    Descripcion = x.Descripcion,
                    DireccionMatriz = x.DireccionMatriz,
                    DireccionSucursal = x.DireccionSucursal,
                    NumDocumento = x.NumDocumento,
                    Info1Direccion = x.Info1Direccion,
                    Info2Email = x.Info2Email,
                    DocXmlGenerado = x.DocXmlGenerado,
                    DocFirmado = x.DocFirmado,
                    DocRecibido = x.DocRecibido,
                    DocAutorizado = x.DocAutorizado,
                    DocRide = x.DocRide,
                    DocEnviar = x.DocEnviar,
                    DocAnulado = x.DocAnulado,
                    DocCobrado = x.DocCobrado,
                    pathDocXmlGenerado = x.pathDocXmlGenerado,
                    pathDocFirmado = x.pathDocFirmado,
                    pathDocRecibido = x.pathDocRecibido,
                    pathDocAutorizado = x.pathDocAutorizado,
                    pathDocRide = x.pathDocRide,
                    Mensaje = "",
                    Exitoso = true,
                    PorcentajeDescuento = x.PorcentajeDescuento,
                    TotalDescuento = 0,
                    NumeroDecimales = x.Empresa.NumDecimales ?? 0,
                    MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                    MensajeErrorocFirmado = x.MensajeErrorocFirmado,
                    MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                    MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                    MensajeErrorDocRide = x.MensajeErrorDocRide,
                    MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado
                }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaEmision)).ToList();

            // One detail query per document and one product Find per line, as in the web listing.
            // Lines without a product are skipped.
            foreach (var doc in ResultadoFinal.Documentos)
            {
                var items = _context.NotaDebitoDetalles.Where(x => x.IdNotaDebitoCabecera == doc.IdNotaDebitoCabecera).ToList();


                foreach (var item in items)
                {
                    ItemNotaDebitoModel detalleModel = new ItemNotaDebitoModel();

                    var producto = _context.Productos.Find(item.IdProducto);
                    if (producto == null)
                        continue;

                    detalleModel.IdNotaDebitoCabecera = item.IdNotaDebitoCabecera;
                    detalleModel.IdProducto = item.IdProducto ?? 0;
                    detalleModel.Cantidad = Convert.ToInt32(item.Cantidad);
                    detalleModel.NombreProducto = producto.Nombre;
                    doc.Items.Add(detalleModel);
                }
            }

            // Populates the error list of each returned document.
            ObtenerErroresDocumentos(ResultadoFinal.Documentos);

            return ResultadoFinal;
        }


        /// <summary>
        /// Counts documents by state from an already loaded list. The "not sent" and "errors"
        /// counts use ErroresDocumentos, so ObtenerErroresDocumentos must have run on the list
        /// first.
        /// </summary>
        public Jalvotec.Models.DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<NotaDebitoModel> listaDocumentos)
        {
            var resultado = new Jalvotec.Models.DocumentosElectronicosConteoPorGrupoModel();

            // A null DocAutorizado counts as not authorized through GetValueOrDefault.
            resultado.NumDocsEmitidos = listaDocumentos.Where(x => x.DocAutorizado.GetValueOrDefault() && x.DocAnulado == false && x.DocCobrado == false).Count();
            // Not sent means not authorized, not voided, not collected and free of recorded
            // errors. Such a document is not counted under errors.
            resultado.NumDocsNoEnviados = listaDocumentos.Where(x => (x.DocAutorizado == null || x.DocAutorizado == false) && x.DocAnulado == false && x.DocCobrado == false && !x.ErroresDocumentos.Any()).Count();
            resultado.NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado).Count();
            // Collected counts only documents that are also authorized. A collected note that was
            // never authorized appears in none of the first four counts unless it is voided.
            resultado.NumDocsCobrados = listaDocumentos.Where(x => x.DocCobrado && x.DocAutorizado.GetValueOrDefault()).Count();
            // Errors means not authorized with at least one recorded error, regardless of the
            // voided or collected flags, so a document can fall into this count and into the
            // voided count together.
            resultado.NumDocsErrores = listaDocumentos.Where(x => !x.DocAutorizado.GetValueOrDefault() && x.ErroresDocumentos.Any()).Count();

            return resultado;
        }

        /// <summary>
        /// Adds at most one error entry to each document, chosen by fixed priority: email sending,
        /// SRI authorization, SRI reception, RIDE, XML generation, then signing. An entry is added
        /// only when the message is non-empty and its flag is explicitly false; a null flag never
        /// yields an error.
        /// </summary>
        public void ObtenerErroresDocumentos(List<NotaDebitoModel> documentos)
        {
            foreach (var documento in documentos)
            {
                // Each branch creates its own instance before adding it, and the continue
                // statements stop at the first match, so no entry object is shared or added twice.
                var erroresModel = new ErroresDocumentosNotaCredito();

                // Email errors come first. A document with a stored email error and DocEnviar
                // false gets only this entry, even if later stages also failed.
                if (!string.IsNullOrEmpty(documento.MensajeErrorCorreoEnviado))
                {
                    //Errores de Envio por correo electronico
                    if (documento.DocEnviar != null && documento.DocEnviar == false)
                    {
                        erroresModel.TipoError = "Envio Correo";
                        erroresModel.Error = documento.MensajeErrorCorreoEnviado;
                        documento.ErroresDocumentos.Add(erroresModel);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocAutorizado))
                {
                    //Errores de Autorizacion del SRI
                    if (documento.DocAutorizado != null && documento.DocAutorizado == false)
                    {
                        erroresModel = new ErroresDocumentosNotaCredito();
                        erroresModel.TipoError = "Autorización Documento";
                        erroresModel.Error = documento.MensajeErrorDocAutorizado;
                        documento.ErroresDocumentos.Add(erroresModel);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocRecibido))
                {
                    //Errores de Recepcion del SRI
                    if (documento.DocRecibido != null && documento.DocRecibido == false)
                    {
                        erroresModel = new ErroresDocumentosNotaCredito();
                        erroresModel.TipoError = "Recepción Documento";
                        erroresModel.Error = documento.MensajeErrorDocRecibido;
                        documento.ErroresDocumentos.Add(erroresModel);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocRide))
                {
                    //Error de Ride
                    if (documento.DocRide != null && documento.DocRide == false)
                    {
                        erroresModel = new ErroresDocumentosNotaCredito();
                        erroresModel.TipoError = "Error Ride";
                        erroresModel.Error = documento.MensajeErrorDocRide;
                        documento.ErroresDocumentos.Add(erroresModel);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocXmlGenerado))
                {
                    //Error de generacion de Xml
                    if (documento.DocXmlGenerado != null && documento.DocXmlGenerado == false)
                    {
                        erroresModel = new ErroresDocumentosNotaCredito();
                        erroresModel.TipoError = "Error generación XML";
                        erroresModel.Error = documento.MensajeErrorDocXmlGenerado;
                        documento.ErroresDocumentos.Add(erroresModel);
                        continue;
                    }
                }
                // Signing is the lowest priority and the last check, so it needs no continue.
                if (!string.IsNullOrEmpty(documento.MensajeErrorocFirmado))
                {
                    //Error firma de XML
                    if (documento.DocFirmado != null && documento.DocFirmado == false)
                    {
                        erroresModel = new ErroresDocumentosNotaCredito();
                        erroresModel.TipoError = "Error firma documento";
                        erroresModel.Error = documento.MensajeErrorocFirmado;
                        documento.ErroresDocumentos.Add(erroresModel);
                    }
                }
            }
        }

        /// <summary>
        /// Computes one product line's subtotal, IVA and discount. The tax group is chosen by
        /// comparing the product's tax id with the rows named "IVA 12%", "IVA 0%" and "NO OBJETO DE
        /// IVA", and the IVA rate is fixed at 12%. Failures, including a product missing from the
        /// company's catalog, return a response with Exitoso false.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion peticion, long IdEmpresa)
        {
            // Discount percentages arrive as whole numbers, so 10 means 10% and is divided by this
            // constant.
            const int DivisionNumero = 100;
            try
            {
                // Loads the whole product catalog of the company and picks the requested product
                // from it in memory. If it is not found, productoDB is null and the tax branch
                // below throws into the catch block.
                var productoDB = catalogosClient.GetProductos(IdEmpresa).FirstOrDefault(x => x.IdProducto == peticion.IdProducto);

                // The IVA rate is a constant 0.12. The rate stored on the tax row is not used
                // here.
                var porcentaje = (decimal)0.12;
                decimal subtotalItem = 0;
                decimal subtotalSinIva = 0;
                decimal subtotalItemIva = 0;
                decimal subtotalNoObjetoIva = 0;
                decimal descuentoItem = 0;
                string tipoImpuesto = "";
                decimal? porcentajeDescuento = peticion.PorcentajeDescuento ?? null;

                // If any of these three tax rows is missing, the comparisons below throw, and the
                // call ends in the error response.
                var impuesto12 = _context.Impuestos.FirstOrDefault(x => x.Nombre == "IVA 12%");
                var impuesto0 = _context.Impuestos.FirstOrDefault(x => x.Nombre == "IVA 0%");
                var impuestoNoObj = _context.Impuestos.FirstOrDefault(x => x.Nombre == "NO OBJETO DE IVA");

                // A non-positive product id or quantity skips every calculation. The response then
                // has zero amounts and an empty TipoImpuesto, which CalcularTotalesItems puts in
                // no tax bucket.
                if (peticion.IdProducto > 0 && peticion.Cantidad > 0)
                {
                    var idImpuesto = productoDB.IdImpuesto;

                    if (idImpuesto == impuesto12.IdImpuesto)
                    {
                        // Uses the request's manual price only when the product allows manual
                        // pricing and one was sent; otherwise it uses the catalog price. The
                        // chosen price is multiplied by the quantity.
                        subtotalSinIva = productoDB.PrecioManual == true ? peticion.PrecioManual != null ? peticion.PrecioManual.Value * peticion.Cantidad : productoDB.Precio * peticion.Cantidad : productoDB.Precio * peticion.Cantidad;
                        decimal valorIVA = 0;

                        if (peticion.PorcentajeDescuento > 0)
                        {
                            // IVA is computed on the discounted base. For example, price 10,
                            // quantity 3 and discount 10 give a base of 30 and a discount of 10 ×
                            // 3 × 0.10 = 3, so IVA is (30 − 3) × 0.12 = 3.24.
                            var valorDescuento = (productoDB.PrecioManual == true && peticion.PrecioManual != null ? peticion.PrecioManual : productoDB.Precio).Value * peticion.Cantidad * (peticion.PorcentajeDescuento.Value / DivisionNumero);
                            valorIVA = ((subtotalSinIva - valorDescuento) * porcentaje);

                        }
                        else
                        {
                            valorIVA = (subtotalSinIva* porcentaje);
                        }

                        subtotalItemIva = valorIVA;
                        // SubtotalItem keeps the undiscounted base here; the discount is
                        // subtracted from it after the response is built.
                        subtotalItem = subtotalSinIva;
                        tipoImpuesto = "12%";
                    }
                    else if (idImpuesto == impuesto0.IdImpuesto)
                    {
                        // Zero-rated products get only SubtotalItem, with no IVA amount and
                        // SubtotalSinIva left at zero.
                        subtotalItem = productoDB.PrecioManual == true ? peticion.PrecioManual != null ? peticion.PrecioManual.Value * peticion.Cantidad : productoDB.Precio * peticion.Cantidad : productoDB.Precio * peticion.Cantidad;
                        tipoImpuesto = "0%";
                    }
                    else if (idImpuesto == impuestoNoObj.IdImpuesto)
                    {
                        // Products not subject to IVA are handled like zero-rated ones but marked
                        // "NO", so totals place them in their own bucket.
                        subtotalItem = productoDB.PrecioManual == true ? peticion.PrecioManual != null ? peticion.PrecioManual.Value * peticion.Cantidad : productoDB.Precio * peticion.Cantidad : productoDB.Precio * peticion.Cantidad;
                        tipoImpuesto = "NO";
                    }
                }

                var resultado = new DocumentoElectronicoSubtotalesRespuesta()
                {
                    SubtotalItem = subtotalItem,
                    SubtotalItemIva = subtotalItemIva,
                    TipoImpuesto = tipoImpuesto,
                    SubtotalSinIva = subtotalSinIva,
                    SubtotalNoObjetoIva = subtotalNoObjetoIva
                };

                // Any non-null discount percentage is applied to SubtotalItem. Continuing the
                // example, 30 × 10 / 100 = 3 makes SubtotalItem 27.
                if (porcentajeDescuento != null)
                {
                    var result = resultado.SubtotalItem * (porcentajeDescuento / DivisionNumero).Value;
                    resultado.SubtotalItem = resultado.SubtotalItem - result;
                    // Only IVA-bearing lines have a positive SubtotalSinIva, so only they get that
                    // field reduced and TotalDescuentoItem set. Zero-rated and non-taxed lines
                    // lose the discount from SubtotalItem but report no TotalDescuentoItem.
                    if (subtotalSinIva > 0)
                    {
                        resultado.SubtotalSinIva = resultado.SubtotalSinIva - result;
                        resultado.TotalDescuentoItem = result;
                    }

                }

                return resultado;
            }
            catch (Exception ex)
            {
                // The response carries only Exitoso and Mensaje. Its amounts stay at their
                // defaults, and it is not tied to the product that failed.
                _logger.Error(ex.Message);
                return new DocumentoElectronicoSubtotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al obtener subtotal del producto."
                };
            }


        }


        /// <summary>
        /// Adds up CalcularSubtotalProducto results for a list of items into per-tax-group
        /// subtotals, the total discount and the document total. An empty list returns a response
        /// with every amount at its default.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentCabeceraModel> items, long IdEmpresa)
        {
            try
            {
                var resultado = new DocumentoElectronicoTotalesRespuesta
                {

                };
                foreach (var item in items)
                {
                    // The item's ValorDescuento is passed in as the percentage, so it must hold a
                    // whole-number percent, for example 10 for 10%.
                    var peticion = new DocumentoElectronicoSubtotalesPeticion()
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.ValorDescuento
                    };

                    // Each item triggers its own catalog load and tax-row queries inside
                    // CalcularSubtotalProducto.
                    var respuesta = CalcularSubtotalProducto(peticion, IdEmpresa);
                    // A failed or skipped item has an empty or unset TipoImpuesto and matches no
                    // case, so it adds nothing to the grouped subtotals.
                    switch (respuesta.TipoImpuesto)
                    {
                        case "12%":
                            // For 12% lines the discounted base goes to SubtotalItemsMasIva and
                            // the IVA to SubtotalItemsIva.
                            resultado.SubtotalItemsMasIva += respuesta.SubtotalSinIva;
                            resultado.SubtotalItemsIva += respuesta.SubtotalItemIva;
                            resultado.TotalDescuento += respuesta.TotalDescuentoItem;
                            break;
                        case "0%":
                            resultado.SubtotalItemsCeroIva += respuesta.SubtotalItem;
                            resultado.TotalDescuento += respuesta.TotalDescuentoItem;
                            break;
                        case "NO":
                            resultado.SubtotalItemsNoGrabaIva += respuesta.SubtotalItem;
                            resultado.TotalDescuento += respuesta.TotalDescuentoItem;
                            break;
                    }

                    // The document total adds each line's discounted subtotal and IVA;
                    // SubtotalNoObjetoIva is always zero from CalcularSubtotalProducto. For the
                    // 12% example, the line adds 27 + 3.24 = 30.24.
                    resultado.TotalDocumentoElectronico = resultado.TotalDocumentoElectronico + respuesta.SubtotalItem + respuesta.SubtotalItemIva + respuesta.SubtotalNoObjetoIva;
                }

                return resultado;
            }
            catch (Exception ex)
            {

                // Any exception while summing returns a fresh failure response, which drops
                // whatever had been added up so far.
                _logger.Error(ex.Message);
                return new DocumentoElectronicoTotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }

        /// <summary>
        /// Loads one debit note header into a model for display or editing, after checking that it
        /// belongs to the current user's company. A company mismatch returns an empty model, and so
        /// does any exception after it is logged, for example an unknown id.
        /// </summary>
        public NotaDebitoModel GetDatosDocumentElectronico(long IdNotaDebitoCabecera)
        {
            try
            {
                var viewDataFactura = new NotaDebitoModel();

                // Find returns the tracked entity if the context already holds it; otherwise it
                // queries by primary key. An unknown id gives null and the next property access
                // throws into the catch block.
                var docCabecera = _context.NotaDebitoCabeceras.Find(IdNotaDebitoCabecera);

                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // Guards access by company. A note from another company returns a blank model with
                // no message rather than an error.
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa)
                    return new NotaDebitoModel();

                var Persona = _context.Personas.Where(c => c.Activo && c.IdPersona == docCabecera.IdPersona).FirstOrDefault();

                var Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa).FirstOrDefault();

                var tipoDocumento = _context.TipoDocumentos.Where(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento).FirstOrDefault();

                var establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento).FirstOrDefault();

                var Unidad = _context.UnidadMedidas.Where(c => c.Activo && c.Nombre == "Unidad").FirstOrDefault();

                var items = _context.DocumentoCabecera.Where(x => x.Activo).Count() + 1;
                var intOut = 0;
                // NumDocumento comes from parsing the whole Secuencial as an integer. A hyphenated
                // value such as 001-002-000000042 does not parse, so intOut stays 0.
                int.TryParse(docCabecera.Secuencial, out intOut);


                #region Documento Cabecera


                viewDataFactura.IdNotaDebitoCabecera = IdNotaDebitoCabecera;
                viewDataFactura.IdTipoDocumento = docCabecera.IdTipoDocumento;
                viewDataFactura.IdImpuesto = docCabecera.IdImpuesto;
                viewDataFactura.IdEmpresa = docCabecera.IdEmpresa ?? 0;
                viewDataFactura.IdEstablecimiento = docCabecera.IdEstablecimiento ?? 0;
                viewDataFactura.IdPuntoVenta = docCabecera.IdPuntoVenta ?? 0;
                viewDataFactura.FechaEmision = docCabecera.FechaEmision;
                // Throws into the catch block if the note's person is inactive or missing, because
                // Persona is dereferenced here.
                viewDataFactura.IdPersona = Persona.IdPersona;
                viewDataFactura.Descripcion = docCabecera.Descripcion;
                viewDataFactura.FechaEmision = docCabecera.FechaEmision;
                viewDataFactura.DireccionMatriz = Empresa.Direccion;
                viewDataFactura.DireccionSucursal = Empresa.Direccion;
                viewDataFactura.Info1Direccion = docCabecera.Info1Direccion;
                viewDataFactura.Info2Email = docCabecera.Info2Email;
                viewDataFactura.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                viewDataFactura.Secuencial = docCabecera.Secuencial;
                viewDataFactura.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                viewDataFactura.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                viewDataFactura.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                viewDataFactura.ComprobantevTotal = docCabecera.ComprobantevTotal;
                viewDataFactura.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;
                viewDataFactura.Secuencial = docCabecera.Secuencial;
                viewDataFactura.NumDocumento = intOut;
                viewDataFactura.DocumentoModificaValorModificacion = docCabecera.DocumentoModificaValorModificacion;
                viewDataFactura.SecuencialComprobanteRelacionado = docCabecera.DocumentoModificaSecuencial;




                // The display name joins the RUC and the legal name with a space, for example the
                // RUC followed by the company name.
                viewDataFactura.NombrePersona = Persona.Ruc + " " + Persona.RazonSocial ;
                // Falls back to 2 decimals when the company has none configured. The listings fall
                // back to 0 instead.
                viewDataFactura.NumeroDecimales = Empresa.NumDecimales ?? 2;
                viewDataFactura.NombreTipoDocumento = docCabecera.TipoDocumento.Nombre;
                viewDataFactura.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                viewDataFactura.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                viewDataFactura.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                viewDataFactura.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                viewDataFactura.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                viewDataFactura.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                viewDataFactura.DocAnulado = docCabecera.DocAnulado;
                viewDataFactura.DocFirmado = docCabecera.DocFirmado;
                viewDataFactura.DocAutorizado = docCabecera.DocAutorizado;
                viewDataFactura.DocEnviar = docCabecera.DocEnviar;
                viewDataFactura.DocFirmado = docCabecera.DocFirmado;
                viewDataFactura.DocRecibido = docCabecera.DocRecibido;
                viewDataFactura.DocRide = docCabecera.DocRide;
                viewDataFactura.DocXmlGenerado = docCabecera.DocXmlGenerado;
                viewDataFactura.DocumentoModificaRazonModificacion = docCabecera.DocumentoModificaRazonModificacion;



                #endregion

                return viewDataFactura;
            }
            catch (Exception ex)
            {

                // Logs the message and returns an empty model, so callers cannot tell a failure
                // from a company mismatch.
                _logger.Error(ex.Message);
                return new NotaDebitoModel();
            }
        }


        /// <summary>
        /// Returns the numeric id of the request user in a base response. A failure to read it
        /// yields Exitoso false with the exception message.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario()
        {
            try
            {

                var resultado = new ModeloBaseRespuesta();
                var idUsuario = _currentUser.Identity.GetUserId<long>();
                resultado.IdUsuario = idUsuario;
                return resultado;

            }
            catch (Exception ex)
            {

                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta()
                {

                    Exitoso = false,
                    Mensaje = ex.Message
                };
            }
        }


        /// <summary>
        /// Updates an unauthorized debit note of the user's company: its header fields, the
        /// related-document data and the tax totals, inside a transaction. Detail rows are not
        /// touched. idUsuario, when given, replaces the request user for finding the company; the
        /// modification name still comes from the request principal.
        /// </summary>
        public NotaDebitoModel EditarDocumento(NotaDebitoModel modelo, long? idUsuario = null)
        {
            using var transaccion = _context.Database.BeginTransaction();
            try
            {

                // An explicit user id takes precedence. Without one, the id is read from the
                // request principal.
                long IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                var usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                // This check comes after the company query, so a null model still costs one lookup
                // before returning null.
                if (modelo == null)
                    return null;



                var Persona = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona).FirstOrDefault();

                var Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();
                var tipoDocumento = _context.TipoDocumentos.Where(c => c.Activo && c.Nombre == "Nota de débito" && c.DocumentoSri == true).FirstOrDefault();

                var Unidad = _context.UnidadMedidas.Where(c => c.Activo && c.Nombre == "Unidad").FirstOrDefault();

                var Impuesto = _context.Impuestos.Where(c => c.Activo && c.IdImpuesto == modelo.IdImpuesto).FirstOrDefault();

                // The note must belong to the user's company. If none matches, notaCabecera is
                // null, the next line throws, and the catch block rolls back.
                var notaCabecera = _context.NotaDebitoCabeceras.Where(c => c.IdNotaDebitoCabecera == modelo.IdNotaDebitoCabecera && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                // Authorized notes cannot be edited. The refusal is a new model rather than the
                // caller's, so the caller's model keeps its original values.
                if (notaCabecera.DocAutorizado != null && notaCabecera.DocAutorizado == true)
                {
                    return new NotaDebitoModel()
                    {
                        Exitoso = false,
                        Mensaje = "Documento no apto para editar."
                    };
                }

                #region CabeceraFactura



                notaCabecera.FechaEmision = modelo.FechaEmision;
                notaCabecera.Descripcion = modelo.Descripcion;
                notaCabecera.FechaVencimiento = modelo.FechaEmision;
                notaCabecera.DireccionMatriz = Empresa.Direccion;
                notaCabecera.DireccionSucursal = Empresa.Direccion;
                notaCabecera.NumDocumento = modelo.NumDocumento;
                notaCabecera.Info1Direccion = modelo.Info1Direccion;

                notaCabecera.IdImpuesto = modelo.IdImpuesto;
                // Editing clears the generated, signed, authorized and send flags, so the note
                // must go through XML generation, signing and authorization again.
                notaCabecera.DocFirmado = false;
                notaCabecera.DocAutorizado = false;
                notaCabecera.DocEnviar = false;
                notaCabecera.DocXmlGenerado = false;
                notaCabecera.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                notaCabecera.PorcentajeDescuento = modelo.PorcentajeDescuento;
                // Foreign keys follow the same positive-id rule as in creation. The establishment,
                // point of sale and Secuencial are left unchanged.
                if (Empresa != null && Empresa.IdEmpresa > 0)
                {
                    notaCabecera.IdEmpresa = Empresa.IdEmpresa;
                }

                if (tipoDocumento.IdTipoDocumento > 0)
                {
                    notaCabecera.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                }

                if (modelo.IdPersona > 0)
                {
                    notaCabecera.IdPersona = Persona.IdPersona;
                }
                // This intermediate save writes the fields set so far inside the open transaction;
                // they become permanent only at Commit.
                _context.SaveChanges();
                notaCabecera.Info2Email = modelo.Info2Email;
                notaCabecera.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                notaCabecera.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                notaCabecera.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                notaCabecera.ComprobantevTotal = modelo.ComprobantevTotal;
                notaCabecera.DocumentoModificaRazonModificacion = modelo.DocumentoModificaRazonModificacion;
                notaCabecera.DocumentoModificaValorModificacion = modelo.DocumentoModificaValorModificacion;
                notaCabecera.DocumentoModificaSecuencial = modelo.SecuencialComprobanteRelacionado;


                notaCabecera.Activo = true;
                notaCabecera.FechaModificacion = DateTime.Now;
                // The modification is stamped with the request user's name, even when an explicit
                // idUsuario was passed.
                notaCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                _context.SaveChanges();

                decimal ivatotal = 0;
                decimal subtotal0total = 0;
                decimal subtotal12total = 0;
                decimal subtotalNoIva = 0;
                decimal descuentoTotal = 0;


                // Same rule as creation: a null or zero rate puts the amount in the 0% bucket,
                // rate 12 puts it in the 12% bucket plus 12% IVA, and other rates give zeros.
                if (Impuesto.Tarifa == null || Impuesto.Tarifa == 0)
                {
                    subtotal0total = modelo.DocumentoModificaValorModificacion ?? 0;
                    
                }
                else if (Impuesto.Tarifa == 12)
                {
                    subtotal12total = modelo.DocumentoModificaValorModificacion ?? 0;
                    ivatotal = (subtotal12total * 12 / 100);

                }

                notaCabecera.ComprobantevIvatotal = ivatotal;
                notaCabecera.ComprobantevSubtotal0 = subtotal0total;
                notaCabecera.ComprobantevSubtotal12 = subtotal12total;
                notaCabecera.ComprobantevSubtotal = (subtotal0total + subtotal12total);
                notaCabecera.ComprobantevSubSinImpuesto = (subtotal0total + subtotal12total );


                // This second block writes the values that are finally saved. With subtotalNoIva
                // and descuentoTotal still zero, the subtotals equal those set just above, and
                // ComprobantevSubtotalNoIva is set to zero.
                notaCabecera.ComprobantevIvatotal = ivatotal;
                notaCabecera.ComprobantevSubtotal0 = subtotal0total;
                notaCabecera.ComprobantevSubtotalNoIva = subtotalNoIva;
                notaCabecera.ComprobantevSubtotal12 = subtotal12total;
                notaCabecera.ComprobantevSubtotal = (subtotal0total + subtotal12total + subtotalNoIva);
                notaCabecera.ComprobantevSubSinImpuesto = (subtotal0total + subtotal12total - descuentoTotal);

                _context.SaveChanges();


                #endregion




                modelo.IdNotaDebitoCabecera = notaCabecera.IdNotaDebitoCabecera;
                modelo.Exitoso = true;
                // Commit comes after the model is updated, so a failure here still lands in the
                // catch block with Exitoso reset to false.
                transaccion.Commit();

                return modelo;
            }
            catch (Exception ex)
            {

                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                // Rolls back explicitly; the using declaration then disposes the transaction.
                transaccion.Rollback();
                return modelo;
            }
        }




        /// <summary>
        /// Marks a debit note of the user's company as voided and stamps the void and modification
        /// dates and user. It returns a success flag, or a generic support message on any failure.
        /// The document's authorization state is not checked.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentoElectronicos(long id)
        {
            // This transaction is not declared with using. Commit or Rollback is always called on
            // one of the two paths, but the object itself is never disposed here.
            var transaccion = _context.Database.BeginTransaction();
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // An id outside the user's company yields null, and setting DocAnulado then throws
                // into the catch block, which reports the generic error.
                var notaCabecera = _context.NotaDebitoCabeceras.Where(c => c.IdNotaDebitoCabecera == id && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();

                notaCabecera.DocAnulado = true;
                notaCabecera.FechaAnulacion = DateTime.Now;
                notaCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                notaCabecera.FechaModificacion = DateTime.Now;

                _context.SaveChanges();
                transaccion.Commit();

                return new ModeloBaseRespuesta()
                {
                    Exitoso = true
                };
            }
            catch (System.Exception ex)
            {
                // Rolls back before logging, so the log call runs only after the transaction is
                // closed.
                transaccion.Rollback();
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }



        /// <summary>
        /// Marks a debit note of the user's company as collected and stamps the collection and
        /// modification dates and user. Unlike voiding, a missing note gets its own "No existe nota
        /// de debito." message instead of an exception.
        /// </summary>
        public ModeloBaseRespuesta AplicarCobro(long id)
        {
            using var transaccion = _context.Database.BeginTransaction();
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var notaCabecera = _context.NotaDebitoCabeceras.Where(c => c.IdNotaDebitoCabecera == id && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();

                // Changes are saved and committed only when the note exists. The not-found path
                // returns without committing, and the using scope disposes the unused transaction.
                if (notaCabecera != null)
                {
                    notaCabecera.DocCobrado = true;
                    notaCabecera.FechaCobrado = DateTime.Now;
                    notaCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                    notaCabecera.FechaModificacion = DateTime.Now;

                    _context.SaveChanges();
                    transaccion.Commit();

                    return new ModeloBaseRespuesta()
                    {
                        Exitoso = true
                    };
                }
                else
                {
                    return new ModeloBaseRespuesta()
                    {
                        Exitoso = false,
                        Mensaje = "No existe nota de debito."
                    };
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex.Message);
                // Logs, then rolls back explicitly before returning the generic support message.
                transaccion.Rollback();
                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }


        /// <summary>
        /// Reads a debit note's PDF or XML file from disk and returns its bytes with the file name.
        /// Any failure, including an unknown note, another user's company or a missing file,
        /// returns null.
        /// </summary>
        public Jalvotec.Models.DescargarArchivoFacturaModel DownloadFile(long IdDocumentoCabecera, string extension, long idUsuario)
        {
            try
            {
                
                var respuesta = new DescargarArchivoFacturaModel();
                // Ownership is checked through the company's IdUsuario, not through
                // UsuariosxEmpresas as in the other methods, so only the user recorded on the
                // company can download.
                var fact = _context.NotaDebitoCabeceras.FirstOrDefault(c => c.IdNotaDebitoCabecera == IdDocumentoCabecera && c.Empresa.IdUsuario == idUsuario);

                // The RUC of the user's active company names the per-company folder used for PDFs.
                var ruc = _context.Empresas.Where(x => x.IdUsuario == idUsuario && x.Activo).Select(x => x.Ruc).FirstOrDefault();
                string fileName = "";
                string carpetaRuta = "";



                // The comparison is exact and case-sensitive, so any value other than "pdf",
                // including "PDF", takes the XML branch. Both file names are the note's access key
                // plus the extension.
                if (extension == "pdf")
                {
                    fileName = fact.ClaveAccesoXML + ".pdf";
                    carpetaRuta = @"C:\\PruebasFacturacion\\" + ruc + @"\ND\pdf\";
                }
                else
                {
                    fileName = fact.ClaveAccesoXML + ".xml";
                    carpetaRuta = @"C:\PruebasFacturacion\documentosautorizados\";
                }

                // Reads the whole file into memory at once. A missing file throws and the method
                // returns null.
                var archivo = File.ReadAllBytes(carpetaRuta + fileName);
                string name = MimeMapping.GetMimeMapping(carpetaRuta);

                var cd = new System.Net.Mime.ContentDisposition
                {
                    FileName = fileName,
                    Inline = true
                };

                // Ruta holds only the file name, not the folder path.
                respuesta.Datos = archivo;
                respuesta.Ruta = fileName;

                return respuesta;
            }
            catch (Exception)
            {

                // The exception is swallowed without logging, so a null result gives no indication
                // of which step failed.
                return null;
            }
            
        }

        #endregion
    }
}
