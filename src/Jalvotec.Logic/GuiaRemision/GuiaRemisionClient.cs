/*
 * Creates, edits, annuls and reads guía de remisión documents through one Entity Framework
 * context, and also registers Persona records. The data methods find the acting user, either from
 * the HTTP user captured at construction or from an explicit id, and limit their queries to that
 * user's company. CrearDocumento and EditarDocumento work inside a database transaction. Each
 * saves the header first so its generated id can key the detail rows. ListarDocumentosElectronicos
 * fills each model's ErroresDocumentos through ObtenerErroresDocumentos, and GetConteoDocumentos
 * groups documents by status partly from that list. ClaveAcceso is a standalone check-digit
 * builder that reads no stored state.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Jalvotec.Models.DocumentosElectronicosGuia;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;

namespace Jalvotec.Logic.GuiaRemision
{
    /// <summary>
    /// Each instance owns its own context and captures the request user once, so an instance
    /// belongs to a single HTTP request. Entities loaded by one call stay tracked by the context
    /// and are seen again by later calls on the same instance.
    /// </summary>
    public class GuiaRemisionClient
    {
        /// <summary>
        /// Errors from every method go to the NLog logger registered under the name "AppDomainLog";
        /// callers only see the message copied into the returned model.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// Shared by all methods. The transactions in CrearDocumento, EditarDocumento and
        /// AnularDocumentosElectronicos are opened on this context's database connection, so every
        /// SaveChanges inside them is part of that transaction.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Used for the logged-in user id and for the audit names written to UsuarioCreacion,
        /// UsuarioModificacion and UsuarioEliminacion, even when a caller passes an explicit
        /// idUsuario.
        /// </summary>
        private IPrincipal _currentUser;

        public GuiaRemisionClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            // HttpContext.Current is null outside an ASP.NET request, so building this client
            // there throws a NullReferenceException from this line.
            _currentUser = HttpContext.Current.User;
        }
        /// <summary>
        /// Returns a response whose IdUsuario is the id of the logged-in user. Any failure to read
        /// it is logged and reported through Exitoso and Mensaje instead of being thrown.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario()
        {
            try
            {
                ModeloBaseRespuesta respuesta = new ModeloBaseRespuesta();
                // GetUserId<long> reads the identity's user id claim and converts it to long; a
                // missing or non-numeric claim ends in the catch block below.
                long IdUsuarioLogueado = this._currentUser.Identity.GetUserId<long>();
                respuesta.IdUsuario = IdUsuarioLogueado;

                return respuesta;
            }
            catch (Exception e)
            {
                this._logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }

        /// <summary>
        /// Registers a Persona under the caller's company unless an active one with the same Ruc
        /// already exists there. It returns the new id and a display name on success, and a failure
        /// response for duplicates or exceptions.
        /// </summary>
        public RegistroPersonaRespuestaModel CrearPersona(ItemPersonaViewModel modelo)
        {
            try
            {
                long IdUsuario = this._currentUser.Identity.GetUserId<long>();
                // The company is found here through Empresas.IdUsuario, the user who owns the
                // company record. Most other methods in this class go through UsuariosxEmpresas
                // instead.
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The duplicate rule is per company and only looks at active rows: the same Ruc
                // may exist in another company, or as an inactive row in this one, and a new
                // record is still created.
                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Ruc == modelo.Ruc);

                if (persona == null)
                {
                    // NumIdentificacion is filled from Ruc, and Identificacion is left as an empty
                    // string.
                    Persona nuevaPersona = new Persona
                    {
                        IdTipoTipoPersona = modelo.IdTipoTipoPersona,
                        EsContribuyenteEspecial = modelo.EsContribuyenteEspecial,
                        Identificacion = "",
                        Ruc = modelo.Ruc,
                        RazonSocial = modelo.RazonSocial,
                        NombreComercial = modelo.NombreComercial,
                        Direccion = modelo.Direccion,
                        Telefono = modelo.Telefono,
                        Extranjero = modelo.Extranjero,
                        Correo = modelo.Correo,
                        Correo2 = modelo.Correo2,
                        IdUsuario = IdUsuario,
                        EsAgenteRetencion = modelo.EsAgenteRetencion,
                        IdRegimen = modelo.IdRegimen,
                        NumIdentificacion = modelo.Ruc,

                    };

                    // The identification type is copied only when it is positive; a null or zero
                    // value leaves the entity's own default in place.
                    if (modelo.IdTipoIdentificacion != null && modelo.IdTipoIdentificacion > 0) nuevaPersona.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                    nuevaPersona.EsCliente = modelo.EsCliente;
                    nuevaPersona.EsProveedor = modelo.EsProveedor;
                    nuevaPersona.IdEmpresa = Empresa.IdEmpresa;

                    nuevaPersona.Activo = true;
                    nuevaPersona.FechaCreacion = DateTime.Now;
                    // The Persona creator is recorded as the fixed text "SYSTEM", not the
                    // logged-in user's name.
                    nuevaPersona.UsuarioCreacion = "SYSTEM";

                    _context.Personas.Add(nuevaPersona);
                    // SaveChanges inserts the row, and Entity Framework writes the
                    // database-generated IdPersona back onto nuevaPersona, which the response
                    // reads next.
                    _context.SaveChanges();

                    RegistroPersonaRespuestaModel respuesta = new RegistroPersonaRespuestaModel();
                    respuesta.IdPersona = nuevaPersona.IdPersona;
                    // Display name is Ruc and RazonSocial joined by a space, e.g. Ruc
                    // "0990000000001" and RazonSocial "ACME" give "0990000000001 ACME".
                    respuesta.NombrePersona = nuevaPersona.Ruc + " " + nuevaPersona.RazonSocial;
                    respuesta.Mensaje = "Se registro exitosamente persona con RUC" + nuevaPersona.Ruc + ".";
                    return respuesta;
                }

                // Reached only when an active Persona with this Ruc already exists in the company;
                // nothing is written.
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = "La persona ya se encuentra registrada." };
            }
            catch (Exception e)
            {
                this._logger.Error(e.Message);
                // Exceptions, including a lookup that finds no company for the user, are logged
                // and turned into a failed response.
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = e.Message };
            }
        }

        /// <summary>
        /// Validates a new guide, then saves its header and detail lines in one transaction and
        /// returns the same modelo with the new header id. On a validation failure, Exitoso is
        /// false and Mensaje explains why, and nothing is written. When idUsuario is given, the
        /// company comes from that user rather than from the HTTP user.
        /// </summary>
        public GuiaRemisionModel CrearDocumento(GuiaRemisionModel modelo, long? idUsuario = null)
        {
            // The using declaration disposes the transaction when the method exits. An early
            // validation return leaves it uncommitted, but no SaveChanges has run by then, so
            // nothing reaches the database.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // An explicit idUsuario takes priority over the HTTP user, but only for picking
                // the company.
                long IdUsuario = idUsuario == null ? this._currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                // The user's company link is the first active UsuariosxEmpresas row for that user;
                // every later lookup is filtered by its IdEmpresa.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                modelo.Exitoso = true;
                if (modelo == null) return null;

                Persona persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                // The document type is found by its exact Nombre text and the DocumentoSri flag,
                // so renaming that row in the database breaks creation.
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Guía de remisión" && c.DocumentoSri == true);
                // Every detail line gets the unit of measure named "Unidad", whatever the product
                // is.
                var unidad_medida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                // The establishment must belong to the user's company. An id from another company
                // finds nothing and stops validation at once, before the other checks run.
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);

                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error con el establecimiento: El establecimiento escogido no se encuentra registrado. ";
                    return modelo;
                }
                // A missing discount percentage is stored back on the model as 0.
                if (modelo.PorcentajeDescuento == null) modelo.PorcentajeDescuento = 0;
                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // The numbering sequence is keyed by company, document type, establishment and
                // point of sale. Its current SecuenciaDocumento value is the number the new guide
                // will take.
                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

                Transportista transportista = _context.Transportistas.FirstOrDefault(c => c.Activo && c.IdTransportista == modelo.IdTransportista);


                // Detects an unset FechaEmision, the DateTime default of year 1 at midnight, by
                // comparing its text form.
                if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta. ";
                }


                if (modelo.FechaEmisionComprobanteRelacionado == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Colcar la fecha de emisión del comprobante relacionado. ";
                }


                // From here on, each failed check appends its text to Mensaje and sets Exitoso
                // false, so one response can list several problems at once.
                if (modelo.Descripcion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, Debe de agregar un motivo de traslado. ";
                }

                if (string.IsNullOrEmpty(modelo.Ruta))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, Debe de agregar el campo de Ruta. ";
                }

                if (puntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, el punto de emsión no se encuentra registrado. ";
                }

                if (modelo.IdEstablecimiento <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que el establecimiento sea el correcto. ";
                }

                if (modelo.IdPuntoVenta <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que el punto de venta sea el correcto. ";
                }

                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que la persona sea la correcta. ";
                }

                if (secuencia == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, la secuencia no se encuentra registrada. ";
                }

                // Items must already be non-null here; an empty list is a validation failure.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, documento no posee items seleccionados. ";
                }

                if (transportista == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Error, documento no posee transportista seleccionado.";
                }

                if (string.IsNullOrEmpty(modelo.ClaveAccesoComprobanteRelacionado))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Debe agregar la clave de acceso del comprobante relacionado. ";
                }

                if (string.IsNullOrEmpty(modelo.SecuencialComprobanteRelacionado))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Debe agregar el secuencial del comprobante relacionado. ";
                }

                // Single exit for all the accumulated validation failures. Past this point,
                // puntoVenta, secuencia and transportista are known to be non-null.
                if (!modelo.Exitoso) return modelo;

                // New headers start with the signed, authorized, send and XML-generated flags all
                // false, meaning no electronic processing has happened yet.
                DocumentoGuiaRemisionCabecera registro = new DocumentoGuiaRemisionCabecera
                {

                    FechaEmision = modelo.FechaEmision,
                    Descripcion = modelo.Descripcion,
                    DireccionMatriz = Empresa.Direccion,
                    DireccionSucursal = Empresa.Direccion,
                    NumDocumento = modelo.NumDocumento,
                    Info1Direccion = modelo.Info1Direccion,
                    DocFirmado = false,
                    DocAutorizado = false,
                    DocEnviar = false,
                    DocXmlGenerado = false,
                    IdTransportista = transportista.IdTransportista,
                    Placa = modelo.Placa,
                    PuntoPartida = modelo.PuntoPartida,
                    FechaInicioTransporte = modelo.FechaInicioTransporte,
                    FechaFinTransporte = modelo.FechaFinTransporte,
                    PuntoLlegada = modelo.PuntoLlegada,
                    Ruta = modelo.Ruta,
                    SecuencialComprobanteRelacionado = modelo.SecuencialComprobanteRelacionado,

                };

                // These guarded assignments copy the resolved foreign keys onto the header, taking
                // each id from the looked-up entity rather than from the model.
                if (Empresa != null && Empresa.IdEmpresa > 0) registro.IdEmpresa = Empresa.IdEmpresa;
                if (TipoDocumento.IdTipoDocumento > 0) registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                if (modelo.IdPersona > 0) registro.IdPersona = persona.IdPersona;
                if (establecimiento.IdEstablecimiento > 0) registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0) registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                if (transportista != null) registro.IdTransportista = transportista.IdTransportista;


                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // The visible number is establishment code, point-of-sale code and the sequence
                // value padded to nine digits. For example, codes "001" and "002" with sequence 45
                // give "001-002-000000045".
                registro.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                registro.ClaveAccesoComprobanteRelacionado = modelo.ClaveAccesoComprobanteRelacionado;
                registro.FechaEmisionComprobanteRelacionado = modelo.FechaEmisionComprobanteRelacionado;
                registro.SecuencialComprobanteRelacionado = modelo.SecuencialComprobanteRelacionado;
                registro.IdEstablecimientoDestino = modelo.IdEstablecimientoDestino;

                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                registro.UsuarioCreacion = "SYSTEM";

                _context.DocumentoGuiaRemisionCabeceras.Add(registro);
                // Saving the header first makes the database assign
                // IdDocumentoaGuiRemisionCabecera, which the sequence check and every detail row
                // below need.
                _context.SaveChanges();

                if (registro.IdDocumentoaGuiRemisionCabecera > 0)
                {
                    // The sequence advances only after the header has an id, so the next guide for
                    // the same point of sale takes the following number. The increment is rolled
                    // back with everything else if a later step throws.
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                    _context.SaveChanges();
                }

                // Each item becomes one active detail row linked to the new header. Only the
                // product and quantity are taken from the item.
                foreach (var itemModel in modelo.Items)
                {
                    DocumentoGuiaRemisionDetalle itemGuiaRemision = new DocumentoGuiaRemisionDetalle
                    {
                        IdDocumentoGuiaRemisionCabecera = registro.IdDocumentoaGuiRemisionCabecera,
                        IdProducto = itemModel.IdProducto,
                        Cantidad = itemModel.Cantidad,
                        IdUnidadMedida = unidad_medida.IdUnidadMedida,
                    };

                    itemGuiaRemision.Activo = true;
                    itemGuiaRemision.FechaCreacion = DateTime.Now;
                    // Detail rows record the HTTP user's name as creator, while the header above
                    // records "SYSTEM".
                    itemGuiaRemision.UsuarioCreacion = _currentUser.Identity.Name;

                    _context.DocumentoGuiaRemisionDetalles.Add(itemGuiaRemision);
                }

                // A single SaveChanges inserts all detail rows together.
                _context.SaveChanges();

                modelo.IdDocumentoaGuiRemisionCabecera = registro.IdDocumentoaGuiRemisionCabecera;

                modelo.Exitoso = true;

                // Commit makes the header, the sequence increment and the detail rows permanent
                // together; nothing is visible outside the transaction before this.
                transaction.Commit();

                return modelo;
            }
            catch (Exception e)
            {
                // Any exception undoes the header, the sequence increment and any details saved so
                // far. The exception text is returned in Mensaje, and the stack trace goes only to
                // the log.
                _logger.Error("GuiaCliente - CrearDocumento:: " + e.Message + " ST: " + e.StackTrace);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                transaction.Rollback();
                return modelo;
            }

        }

        /// <summary>
        /// Marks the guides whose ids are listed as annulled, limited to the caller's company, in
        /// one transaction. Ids that don't exist or belong to another company are skipped without
        /// error, and an empty array saves nothing and still reports success.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            // Commit and rollback are called explicitly on both paths below.
            var transaction = _context.Database.BeginTransaction();
            try
            {
                long IdUsuario = this._currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // ToList runs the query once before any change, so the loop edits a fixed set of
                // tracked entities.
                foreach (var doc in _context.DocumentoGuiaRemisionCabeceras.Where(x => ids.Contains(x.IdDocumentoaGuiRemisionCabecera) && x.IdEmpresa == usuarioEmpresa.IdEmpresa).ToList())
                {
                    // Annulment is a flag plus a date; Activo is not changed, so annulled guides
                    // still appear in the listings, which filter on Activo.
                    doc.DocAnulado = true;
                    doc.FechaAnulacion = DateTime.Now;
                    doc.UsuarioModificacion = _currentUser.Identity.Name;
                    doc.FechaModificacion = DateTime.Now;
                }
                _context.SaveChanges();
                transaction.Commit();
                // Success is a fresh ModeloBaseRespuesta, carrying whatever defaults that type
                // sets.
                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                this._logger.Error(e.Message);
                // The caller gets a generic support message; the real exception text is only
                // logged.
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }

        }

        /// <summary>
        /// Updates an existing guide of the caller's company and reconciles its detail lines
        /// against modelo.Items, all in one transaction. Secuencial and the numbering sequence are
        /// left unchanged. Validation failures return modelo with Exitoso false before anything is
        /// written.
        /// </summary>
        public GuiaRemisionModel EditarDocumento(GuiaRemisionModel modelo, long? idUsuario = null)
        {
            using var transaction = _context.Database.BeginTransaction();

            try
            {
                long IdUsuario = idUsuario == null ? this._currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // Mensaje is cleared first, so a reused model does not carry text from an earlier
                // call.
                modelo.Exitoso = true;
                modelo.Mensaje = "";
                if (modelo == null) return null;

                // The first checks need only the model and no database access; they build Mensaje
                // together before the single return below.
                if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique la Fecha de Emisión. ";
                }

                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Guia de Remisión debe tener al menos un item agregado. ";
                }
                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Escojer una persona o Verifique que la persona sea la correcta. ";
                }


                // After this point, each failed lookup returns at once with a single message that
                // replaces any earlier text.
                if (!modelo.Exitoso) return modelo;

                Persona persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Guía de remisión" && c.DocumentoSri == true);
                var unidad_medida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                // As in creation, the establishment must belong to the user's company.
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);

                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "El establecimiento no se encuentra registrado. ";
                    return modelo;
                }
                if (modelo.PorcentajeDescuento == null) modelo.PorcentajeDescuento = 0;
                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                && c.IdPuntoVenta == modelo.IdPuntoVenta);

                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

                var transportista = _context.Transportistas.FirstOrDefault(c => c.Activo && c.IdTransportista == modelo.IdTransportista);

                // Unlike CrearDocumento, these checks stop at the first failure and assign Mensaje
                // rather than appending to it.
                if (puntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (secuencia == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                if (transportista == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee transportista seleccionado.";
                    return modelo;
                }



                // The header is loaded by id and company together, so an id from another company
                // finds nothing.
                DocumentoGuiaRemisionCabecera registro = _context.DocumentoGuiaRemisionCabeceras.FirstOrDefault(c => c.IdDocumentoaGuiRemisionCabecera == modelo.IdDocumentoaGuiRemisionCabecera && c.IdEmpresa == Empresa.IdEmpresa);

                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocumento = modelo.NumDocumento;
                registro.Info1Direccion = modelo.Info1Direccion;
                // Editing resets the processing flags to false, so an edited guide shows as
                // unsigned, unauthorized and without generated XML, as a new one does.
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.IdTransportista = transportista.IdTransportista;
                registro.Placa = modelo.Placa;
                registro.PuntoPartida = modelo.PuntoPartida;
                registro.FechaInicioTransporte = modelo.FechaInicioTransporte;
                registro.FechaFinTransporte = modelo.FechaFinTransporte;
                registro.PuntoLlegada = modelo.PuntoLlegada;
                registro.PuntoPartida = modelo.PuntoPartida;
                registro.FechaEmision = modelo.FechaEmision;
                registro.Ruta = modelo.Ruta;
                registro.SecuencialComprobanteRelacionado = modelo.SecuencialComprobanteRelacionado;

                if (Empresa != null && Empresa.IdEmpresa > 0) registro.IdEmpresa = Empresa.IdEmpresa;
                if (TipoDocumento.IdTipoDocumento > 0) registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                if (modelo.IdPersona > 0) registro.IdPersona = persona.IdPersona;
                if (establecimiento.IdEstablecimiento > 0) registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0) registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                if (transportista != null) registro.IdTransportista = transportista.IdTransportista;

                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;

                registro.ClaveAccesoComprobanteRelacionado = modelo.ClaveAccesoComprobanteRelacionado;
                registro.FechaEmisionComprobanteRelacionado = modelo.FechaEmisionComprobanteRelacionado;
                registro.SecuencialComprobanteRelacionado = modelo.SecuencialComprobanteRelacionado;
                registro.IdEstablecimientoDestino = modelo.IdEstablecimientoDestino;

                registro.Activo = true;
                registro.FechaModificacion = DateTime.Now;
                registro.UsuarioModificacion = _currentUser.Identity.Name;
                // Header changes are saved before the detail lines are reconciled, inside the same
                // transaction.
                _context.SaveChanges();

                // eliminar detalle
                var idsDetalle = modelo.Items.Where(x => x.IdDetalleGuiRemision > 0).Select(c => c.IdDetalleGuiRemision).ToList();
                // Any detail row of this header whose id is not among the submitted items is
                // soft-deleted. For example, with stored rows 5, 6 and 7 and submitted items
                // carrying ids 5, 7 and 0, row 6 gets Activo false, a deletion date and a user.
                foreach (var detalleExistente in _context.DocumentoGuiaRemisionDetalles.Where(x => !idsDetalle.Contains(x.IdDocumentoGuiaRemisionDetalle) && x.IdDocumentoGuiaRemisionCabecera == registro.IdDocumentoaGuiRemisionCabecera).ToList())
                {
                    detalleExistente.Activo = false;
                    detalleExistente.FechaEliminacion = DateTime.Now;
                    detalleExistente.UsuarioEliminacion = _currentUser.Identity.Name;
                }
                // The soft deletes are saved before the upsert loop, so that loop's queries see
                // them in the database.
                _context.SaveChanges();

                foreach (var itemModel in modelo.Items)
                {
                    // An item matches an existing row only when its IdDetalleGuiRemision belongs
                    // to this header. A zero id, or one from another header, finds nothing and
                    // creates a new row.
                    var itemGuiaRemision = _context.DocumentoGuiaRemisionDetalles.FirstOrDefault(x => x.IdDocumentoGuiaRemisionDetalle == itemModel.IdDetalleGuiRemision && x.IdDocumentoGuiaRemisionCabecera == registro.IdDocumentoaGuiRemisionCabecera);
                    if (itemGuiaRemision == null)
                    {
                        // New lines get the same default unit of measure and are active from the
                        // start.
                        itemGuiaRemision = new DocumentoGuiaRemisionDetalle
                        {
                            IdDocumentoGuiaRemisionCabecera = registro.IdDocumentoaGuiRemisionCabecera,
                            IdProducto = itemModel.IdProducto,
                            Cantidad = itemModel.Cantidad,
                            IdUnidadMedida = unidad_medida.IdUnidadMedida,

                            Activo = true,
                            FechaCreacion = DateTime.Now,
                            UsuarioCreacion = _currentUser.Identity.Name,
                        };
                        _context.DocumentoGuiaRemisionDetalles.Add(itemGuiaRemision);
                    }
                    else
                    {
                        // Existing lines are overwritten from the item and made active again, so a
                        // line that was soft-deleted earlier comes back if it is resubmitted.
                        itemGuiaRemision.IdDocumentoGuiaRemisionCabecera = registro.IdDocumentoaGuiRemisionCabecera;
                        itemGuiaRemision.IdProducto = itemModel.IdProducto;
                        itemGuiaRemision.Cantidad = itemModel.Cantidad;
                        itemGuiaRemision.IdUnidadMedida = unidad_medida.IdUnidadMedida;

                        itemGuiaRemision.Activo = true;
                        itemGuiaRemision.FechaModificacion = DateTime.Now;
                        itemGuiaRemision.UsuarioModificacion = _currentUser.Identity.Name;
                    }

                }

                // Inserts and updates are saved together; the commit below then makes both the
                // header and the line changes permanent.
                _context.SaveChanges();

                modelo.IdDocumentoaGuiRemisionCabecera = registro.IdDocumentoaGuiRemisionCabecera;
                modelo.Exitoso = true;

                transaction.Commit();

                return modelo;
            }
            catch (Exception e)
            {
                // Exceptions roll back the header update and every line change, and the exception
                // text is returned in Mensaje.
                this._logger.Error(e.Message);

                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                transaction.Rollback();
                return modelo;
            }
        }

        /// <summary>
        /// Builds a full GuiaRemisionModel for one guide, including its active lines with prices.
        /// An empty model is returned when the guide belongs to another company or when any lookup
        /// along the way fails.
        /// </summary>
        public GuiaRemisionModel GetDatosDocumentElectronico(long IdDocumentoaGuiRemisionCabecera)
        {
            try
            {
                GuiaRemisionModel Model = new GuiaRemisionModel();
                // Find looks up by primary key, returning an entity already tracked by this
                // context if there is one; an unknown id yields null, which ends in the catch
                // below.
                DocumentoGuiaRemisionCabecera docCabecera = _context.DocumentoGuiaRemisionCabeceras.Find(IdDocumentoaGuiRemisionCabecera);

                long IdUsuario = this._currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // Ownership check: a guide from another company gives back an empty model rather
                // than an error.
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa) return new GuiaRemisionModel();

                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa);
                var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento);
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                var unidad_medida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                Model.IdDocumentoaGuiRemisionCabecera = docCabecera.IdDocumentoaGuiRemisionCabecera;
                Model.IdTipoDocumento = docCabecera.IdTipoDocumento;
                Model.IdTransportista = docCabecera.IdTransportista;
                Model.FechaInicioTransporte = docCabecera.FechaInicioTransporte;
                Model.FechaFinTransporte = docCabecera.FechaFinTransporte;
                Model.Placa = docCabecera.Placa;
                Model.ClaveAccesoComprobanteRelacionado = docCabecera.ClaveAccesoComprobanteRelacionado;
                Model.FechaEmisionComprobanteRelacionado = docCabecera.FechaEmisionComprobanteRelacionado;
                Model.PuntoPartida = docCabecera.PuntoPartida;
                Model.PuntoLlegada = docCabecera.PuntoLlegada;
                Model.MotivoTranslado = docCabecera.MotivoTranslado;
                Model.IdEstablecimientoDestino = docCabecera.IdEstablecimientoDestino;
                Model.Ruta = docCabecera.Ruta;
                Model.IdEmpresa = docCabecera.IdEmpresa;
                Model.IdEstablecimiento = docCabecera.IdEstablecimiento;
                Model.IdPuntoVenta = docCabecera.IdPuntoVenta;
                Model.FechaEmision = docCabecera.FechaEmision;
                // The person must be active, or persona is null here and the exception makes the
                // method return an empty model.
                Model.IdPersona = persona.IdPersona;
                Model.Descripcion = docCabecera.Descripcion;
                Model.FechaEmision = docCabecera.FechaEmision;
                Model.DireccionMatriz = Empresa.Direccion;
                Model.DireccionSucursal = Empresa.Direccion;
                Model.Info1Direccion = docCabecera.Info1Direccion;
                Model.Info2Email = docCabecera.Info2Email;
                Model.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                Model.Secuencial = docCabecera.Secuencial;
                Model.Secuencial = docCabecera.Secuencial;
                // NumDocumento is always reported as 0 here, whatever is stored on the header.
                Model.NumDocumento = 0;
                Model.NombrePersona = persona.Ruc + " " + persona.RazonSocial;
                // Companies without a configured number of decimals default to 2.
                Model.NumeroDecimales = Empresa.NumDecimales ?? 2;
                Model.NombreTipoDocumento = docCabecera.TipoDocumento.Nombre;

                Model.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                Model.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                Model.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                Model.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                Model.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                Model.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;

                Model.DocAnulado = docCabecera.DocAnulado;
                Model.DocFirmado = docCabecera.DocFirmado;
                Model.DocAutorizado = docCabecera.DocAutorizado;
                Model.DocEnviar = docCabecera.DocEnviar;
                Model.DocFirmado = docCabecera.DocFirmado;
                Model.DocRecibido = docCabecera.DocRecibido;
                Model.DocRide = docCabecera.DocRide;
                Model.DocXmlGenerado = docCabecera.DocXmlGenerado;
                Model.SecuencialComprobanteRelacionado = docCabecera.SecuencialComprobanteRelacionado;

                // Only active detail lines are returned, so lines soft-deleted by EditarDocumento
                // are excluded.
                var detalleContenido = _context.DocumentoGuiaRemisionDetalles.Where(x => x.IdDocumentoGuiaRemisionCabecera == docCabecera.IdDocumentoaGuiRemisionCabecera && x.Activo).ToList();

                foreach (var item in detalleContenido)
                {
                    ItemGuiaRemisionModel itemGuiaRemision = new ItemGuiaRemisionModel();

                    var existeProducto = _context.Productos.Find(item.IdProducto);
                    itemGuiaRemision.IdDocumentoaGuiRemisionCabecera = item.IdDocumentoGuiaRemisionCabecera;
                    itemGuiaRemision.IdDetalleGuiRemision = item.IdDocumentoGuiaRemisionDetalle;
                    itemGuiaRemision.IdProducto = item.IdProducto ?? 0;
                    itemGuiaRemision.Cantidad = item.Cantidad;
                    // Price and subtotal come from the product's current Precio, formatted with
                    // two decimals in the current culture. For example, Cantidad 3 and Precio 2.5
                    // give Precio "2.50" and SubTotal "7.50".
                    itemGuiaRemision.Precio = item.Producto.Precio.ToString("N2");
                    itemGuiaRemision.SubTotal = (item.Cantidad * item.Producto.Precio).ToString("N2");
                    // The line name prefers the product's Nombre and falls back to the detail's
                    // own Descripcion when no product is found.
                    itemGuiaRemision.NombreProducto = existeProducto?.Nombre ?? item.Descripcion;

                    Model.Items.Add(itemGuiaRemision);
                }
                return Model;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                // Any failure returns an empty model; the error is only logged.
                return new GuiaRemisionModel();
            }
        }

        /// <summary>
        /// Builds an access key by joining the given parts in a fixed order, adding the digit "1"
        /// and then a modulo-11 check digit. Every character of the joined string must be a decimal
        /// digit.
        /// </summary>
        public string ClaveAcceso(string fecha, string tipoComprobante, string rucEmpresa, string produccionPrueba, string estab, string ptoEmi, string secuencial, string idcod)
        {
            try
            {
                int factor = 0;
                int x = 7;
                string csClaveAcceso;
                // The order of the parameters decides the key; a "1" is always appended before the
                // check digit is computed.
                csClaveAcceso = "" + fecha + tipoComprobante + rucEmpresa + produccionPrueba +
                        estab + ptoEmi + secuencial + idcod + "1";
                foreach (char a in csClaveAcceso.ToCharArray())
                {
                    // Weights run 7, 6, 5, 4, 3, 2 from the left and then start again at 7. For
                    // example, "21" gives 2·7 + 1·6 = 20.
                    factor = factor + (Convert.ToInt32(a.ToString()) * x);
                    --x;
                    if (x == 1)
                        x = 7;
                }

                int dig_ver, residuo;

                // The check digit is 11 minus the remainder, with 11 mapped to 0 and 10 mapped to
                // 1. For example, sum 20 has remainder 9 and gives digit 2, and sum 22 has
                // remainder 0 and gives digit 0.
                residuo = factor % 11;
                dig_ver = 11 - residuo;
                if (dig_ver == 11)
                    dig_ver = 0;
                if (dig_ver == 10)
                    dig_ver = 1;
                return csClaveAcceso = csClaveAcceso + dig_ver;
            }
            catch (Exception)
            {
                // A non-digit character makes Convert.ToInt32 throw a FormatException, which
                // reaches the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Counts documents per status group. The "not sent" and "errors" groups read
        /// ErroresDocumentos, so the list should first pass through ObtenerErroresDocumentos, as
        /// ListarDocumentosElectronicos does. An authorized, collected document counts as collected
        /// and not as issued, and annulled documents count only as annulled.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<GuiaRemisionModel> listaDocumentos)
        {
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = listaDocumentos.Where(x => x.DocAutorizado.GetValueOrDefault() && !x.DocAnulado && !x.DocCobrado).Count(),
                NumDocsNoEnviados = listaDocumentos.Where(x => !x.DocAutorizado.GetValueOrDefault() && !x.DocAnulado && !x.ErroresDocumentos.Any()).Count(),
                NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado).Count(),
                NumDocsCobrados = listaDocumentos.Where(x => x.DocCobrado && x.DocAutorizado.GetValueOrDefault()).Count(),
                NumDocsErrores = listaDocumentos.Where(x => !x.DocAutorizado.GetValueOrDefault() && !x.DocAnulado && x.ErroresDocumentos.Any()).Count()
            };
        }


        /// <summary>
        /// Lists the active guides of the user's company that match the filters, newest first, with
        /// their active lines and computed errors. A user tied to an establishment sees only that
        /// establishment's guides.
        /// </summary>
        public IEnumerable<GuiaRemisionModel> ListarDocumentosElectronicos(long idUsuario, DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion, string codigo, long? idTipoDocumento = null, long? idPersona = null)
        {
            // The idUsuario parameter alone decides the company here; the HTTP user is not
            // consulted.
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            long? IdEstablecimiento = null;
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
            }

            var query = _context.DocumentoGuiaRemisionCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);
            // A non-null establishment on the user's company link limits every result to that
            // establishment.
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
                query = query.Where(x => x.IdEstablecimiento == IdEstablecimiento);
            }

            // The date filter applies only when both bounds are given. It compares the date part
            // of FechaEmision, and both ends are inclusive.
            if (fechaDesde != null && fechaHasta != null)
            {
                query = query.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde
                && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);

            }

            // The placeholder text "Seleccione un codigo" counts as no code.
            if (!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                // A code search rebuilds the query from scratch. It matches Secuencial exactly and
                // drops the establishment and date filters above, while the type and person
                // filters below still apply.
                query = _context.DocumentoGuiaRemisionCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == codigo);
            }

            if (idTipoDocumento != null && idTipoDocumento != 0) query = query.Where(x => x.IdTipoDocumento == idTipoDocumento);

            if (idPersona != null && idPersona != 0) query = query.Where(x => x.IdPersona == idPersona);

            // The projection runs in the database, and results are ordered by creation date
            // truncated to the day. Guides created on the same day come back in no set order.
            var documentosModel = query.Select(x => new GuiaRemisionModel
            {
                IdDocumentoaGuiRemisionCabecera = x.IdDocumentoaGuiRemisionCabecera,
                IdTipoDocumento = x.IdTipoDocumento,
                ClaveAccesoXML = x.ClaveAccesoXML,
                Secuencial = x.Secuencial,
                IdEmpresa = x.IdEmpresa,
                IdEstablecimiento = x.IdEstablecimiento,
                IdPuntoVenta = x.IdPuntoVenta,
                FechaEmision = x.FechaEmision,
                FechaAutorizacion = x.FechaAutorizacion,
                FechaAnulacion = x.FechaAnulacion,
                FechaEntrega = x.FechaEntrega,
                IdTransportista = x.IdTransportista,
                NombreTransportista = x.Transportista.RazonSocial ?? "",
                IdPersona = x.IdPersona,
                NombrePersona = x.Persona.RazonSocial ?? "",
                Placa = x.Placa,
                PuntoPartida = x.PuntoPartida,
                FechaInicioTransporte = x.FechaInicioTransporte,
                FechaFinTransporte = x.FechaFinTransporte,
                IdTipoDocumentoDocumentoRelacionado = x.IdTipoDocumentoDocumentoRelacionado,
                SecuencialComprobanteRelacionado = x.SecuencialComprobanteRelacionado ?? "",
                FechaEmisionComprobanteRelacionado = x.FechaEmisionComprobanteRelacionado,
                ClaveAccesoComprobanteRelacionado = x.ClaveAccesoComprobanteRelacionado,
                MotivoTranslado = x.MotivoTranslado,
                Destino = x.Destino,
                DestinatarioIdentificacion = x.DestinatarioIdentificacion,
                DestinatarioRazonSocial = x.DestinatarioRazonSocial,
                DocumentoAduanero = x.DocumentoAduanero,
                DestinatarioCodigoEstablecimiento = x.DestinatarioCodigoEstablecimiento,
                Ruta = x.Ruta,
                Descripcion = x.Descripcion,
                DireccionMatriz = x.Empresa.Direccion,
                DireccionSucursal = x.Empresa.Direccion,
                NumDocumento = x.NumDocumento,
                Info1Direccion = x.Info1Direccion,
                Info2Email = x.Info2Email,
                DocAutorizado = x.DocAutorizado,
                NombreTipoDocumento = x.TipoDocumento.Nombre,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                FechaRegistro = x.FechaCreacion.Value,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado,
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            // Status filtering runs in memory after the query. An unknown or empty tipoSeleccion
            // leaves the list as it is, and "Documentos Pendientes" keeps documents that are
            // neither authorized, annulled nor collected.
            if (!string.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    case "Documentos Emitidos":
                        documentosModel = documentosModel.Where(x => x.DocAutorizado.GetValueOrDefault() && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;

                    case "Documentos Pendientes":
                        documentosModel = documentosModel.Where(x => !x.DocAutorizado.GetValueOrDefault() && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;

                    case "Documentos Anulados":
                        documentosModel = documentosModel.Where(x => x.DocAnulado).ToList();
                        break;

                    case "Documentos Cobrados":
                        documentosModel = documentosModel.Where(x => x.DocCobrado).ToList();
                        break;

                    case "Documentos Totales":
                        documentosModel = documentosModel.ToList();
                        break;
                    default:
                        break;
                }
            }

            // Lines are loaded with one query per guide and one product lookup per line.
            foreach (var documento in documentosModel)
            {
                //cargar los items de la guia para el modelo
                var detalleContenido = _context.DocumentoGuiaRemisionDetalles.Where(gd => gd.IdDocumentoGuiaRemisionCabecera == documento.IdDocumentoaGuiRemisionCabecera && gd.Activo).ToList();

                foreach (var item in detalleContenido)
                {
                    ItemGuiaRemisionModel itemGuiaRemision = new ItemGuiaRemisionModel();

                    var existeProducto = _context.Productos.Find(item.IdProducto);
                    // Lines whose product no longer exists are left out of the list.
                    if (existeProducto != null)
                    {
                        itemGuiaRemision.IdDocumentoaGuiRemisionCabecera = item.IdDocumentoGuiaRemisionCabecera;
                        itemGuiaRemision.IdDetalleGuiRemision = item.IdDocumentoGuiaRemisionDetalle;
                        itemGuiaRemision.IdProducto = item.IdProducto.Value;
                        itemGuiaRemision.Cantidad = item.Cantidad;
                        itemGuiaRemision.NombreProducto = existeProducto?.Nombre ?? "";

                        documento.Items.Add(itemGuiaRemision);
                    }
                }
            }

            // Filling ErroresDocumentos here is what lets GetConteoDocumentos sort these documents
            // into the error and not-sent groups.
            ObtenerErroresDocumentos(documentosModel);

            return documentosModel;
        }

        /// <summary>
        /// API variant of the listing, with the same company, establishment, date, code, type and
        /// person filtering taken from the filtros object. It has no status filter and leaves
        /// ErroresDocumentos empty.
        /// </summary>
        public ListarGuiasRemisionModel ListarDocumentosElectronicosApi(FiltrosDocumentosElectronicosModel filtros, long idUsuario)
        {
            ListarGuiasRemisionModel response = new ListarGuiasRemisionModel();
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            long? IdEstablecimiento = null;
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
            }

            var query = _context.DocumentoGuiaRemisionCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
                query = query.Where(x => x.IdEstablecimiento == IdEstablecimiento);
            }

            if (filtros.Desde != null && filtros.Hasta != null)
            {
                query = query.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde
                && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);

            }

            // As in the other listing, a code search replaces the query built so far and drops the
            // establishment and date filters.
            if (!string.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                query = _context.DocumentoGuiaRemisionCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }

            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0) query = query.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);

            if (filtros.IdPersona != null && filtros.IdPersona != 0) query = query.Where(x => x.IdPersona == filtros.IdPersona);

            // NombrePersona here is Ruc and RazonSocial joined by a space, while the other listing
            // uses RazonSocial alone.
            response.Guias = query.Select(x => new GuiaRemisionModel
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoaGuiRemisionCabecera = x.IdDocumentoaGuiRemisionCabecera,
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
                Secuencial = x.Secuencial,
                NumDocumento = x.NumDocumento,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                FechaRegistro = x.FechaCreacion.Value,
                NombreTransportista = x.Transportista.RazonSocial ?? "",
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado,
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            foreach (var documento in response.Guias)
            {
                //cargar los items de la guia para el modelo
                var detalleContenido = _context.DocumentoGuiaRemisionDetalles.Where(x => x.IdDocumentoGuiaRemisionCabecera == documento.IdDocumentoaGuiRemisionCabecera && x.Activo).ToList();

                foreach (var item in detalleContenido)
                {
                    ItemGuiaRemisionModel itemGuiaRemision = new ItemGuiaRemisionModel();

                    var existeProducto = _context.Productos.Find(item.IdProducto);
                    // Lines without a product are skipped, and IdDetalleGuiRemision is not filled
                    // in this variant.
                    if (existeProducto != null)
                    {
                        itemGuiaRemision.IdDocumentoaGuiRemisionCabecera = item.IdDocumentoGuiaRemisionCabecera;
                        itemGuiaRemision.IdProducto = item.IdProducto.Value;
                        itemGuiaRemision.Cantidad = item.Cantidad;
                        itemGuiaRemision.NombreProducto = existeProducto.Nombre;

                        documento.Items.Add(itemGuiaRemision);
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Adds at most one error to each document, checking authorization, reception, RIDE, XML
        /// generation and signing in that order. A stage counts only when its error message is
        /// non-empty and its flag is explicitly false, so a null flag records nothing.
        /// </summary>
        public void ObtenerErroresDocumentos(List<GuiaRemisionModel> documentos)
        {
            foreach (var documento in documentos)
            {

                // This first instance is never stored; each branch creates its own before adding
                // it.
                ErroresDocumentosGuiaRemision error = new ErroresDocumentosGuiaRemision();
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocAutorizado))
                {
                    if (documento.DocAutorizado != null && !documento.DocAutorizado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Autorización Documento";
                        error.Error = documento.MensajeErrorDocAutorizado;
                        documento.ErroresDocumentos.Add(error);
                        // continue moves to the next document as soon as one error is recorded, so
                        // later stages are not examined.
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(documento.MensajeErrorDocRecibido))
                {
                    if (documento.DocRecibido != null && !documento.DocRecibido.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Recepción Documento";
                        error.Error = documento.MensajeErrorDocRecibido;
                        documento.ErroresDocumentos.Add(error);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocRide))
                {
                    if (documento.DocRide != null && !documento.DocRide.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error Ride";
                        error.Error = documento.MensajeErrorDocRide;
                        documento.ErroresDocumentos.Add(error);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(documento.MensajeErrorDocXmlGenerado))
                {
                    if (documento.DocXmlGenerado != null && !documento.DocXmlGenerado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error generación XML";
                        error.Error = documento.MensajeErrorDocXmlGenerado;
                        documento.ErroresDocumentos.Add(error);
                        continue;
                    }
                }
                // Signing is checked last, so its error appears only when none of the earlier
                // stages recorded one.
                if (!string.IsNullOrEmpty(documento.MensajeErrorocFirmado))
                {
                    if (documento.DocFirmado != null && !documento.DocFirmado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error firma documento";
                        error.Error = documento.MensajeErrorocFirmado;
                        documento.ErroresDocumentos.Add(error);
                    }
                }

            }
        }


        /// <summary>
        /// Returns the errors of one document, after adding at most one entry. Except for
        /// reception, each stage requires the document not to be authorized, and the check order is
        /// email sending, reception, authorization, RIDE, XML generation and signing. A null doc
        /// returns null.
        /// </summary>
        public List<ErroresDocumentosGuiaRemision> ObtenerErroresDocumento(GuiaRemisionModel doc)
        {
            if (doc != null)
            {
                ErroresDocumentosGuiaRemision error = new ErroresDocumentosGuiaRemision();
                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    // The email error needs an unauthorized document whose DocEnviar is explicitly
                    // false; a null DocEnviar skips it.
                    if (!doc.DocAutorizado.GetValueOrDefault() && doc.DocEnviar != null && !doc.DocEnviar.Value)
                    {
                        error.TipoError = "Envio Correo";
                        error.Error = doc.MensajeErrorCorreoEnviado;
                        doc.ErroresDocumentos.Add(error);
                        // Returning right after the first match keeps the result to one new entry
                        // per call, but entries already in ErroresDocumentos stay, so each call
                        // adds to them.
                        return doc.ErroresDocumentos;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    // Reception errors are recorded even for authorized documents, unlike the
                    // other stages here.
                    if (doc.DocRecibido != null && !doc.DocRecibido.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Recepción Documento";
                        error.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(error);
                        return doc.ErroresDocumentos;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    if (!doc.DocAutorizado.GetValueOrDefault() && doc.DocAutorizado != null && !doc.DocAutorizado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Autorización Documento";
                        error.Error = doc.MensajeErrorDocAutorizado;
                        doc.ErroresDocumentos.Add(error);
                        return doc.ErroresDocumentos;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {
                    if (!doc.DocAutorizado.GetValueOrDefault() && !doc.DocAutorizado.GetValueOrDefault() && doc.DocRide != null && !doc.DocRide.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error Ride";
                        error.Error = doc.MensajeErrorDocRide;
                        doc.ErroresDocumentos.Add(error);
                        return doc.ErroresDocumentos;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    if (!doc.DocAutorizado.GetValueOrDefault() && doc.DocXmlGenerado != null && !doc.DocXmlGenerado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error generación XML";
                        error.Error = doc.MensajeErrorDocXmlGenerado;
                        doc.ErroresDocumentos.Add(error);
                        return doc.ErroresDocumentos;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    // The signing error is added without an early return, and execution then
                    // reaches the common return below.
                    if (!doc.DocAutorizado.GetValueOrDefault() && doc.DocFirmado != null && !doc.DocFirmado.Value)
                    {
                        error = new ErroresDocumentosGuiaRemision();
                        error.TipoError = "Error firma documento";
                        error.Error = doc.MensajeErrorocFirmado;
                        doc.ErroresDocumentos.Add(error);
                    }
                }
            }
            // doc?. returns null for a null document instead of throwing.
            return doc?.ErroresDocumentos;
        }
    }
}
