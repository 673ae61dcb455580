/*
 * Stores and reads withholding documents, each a header row with detail lines, in an Entity
 * Framework context limited to the company linked to the requesting user. Create and edit run
 * inside one database transaction: they check the input, resolve company, establishment, point of
 * sale and number sequence, save the header, advance the sequence, save the lines and commit, or
 * roll back and put the exception message on the model. Percentage helpers read the rates a
 * retention code allows on a date and check a typed rate and base against them. List methods
 * project headers, filter them by state text, attach active lines and derive error entries from
 * step flags and messages.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace Jalvotec.Logic.DocumentosRetenciones
{
    /// <summary>
    /// One instance owns one context, so entities tracked by one call stay tracked for later calls
    /// on the same instance, and any SaveChanges writes all of them. The current user is captured
    /// once, at construction.
    /// </summary>
    public class DocumentosRetencionesClient
    {
        /// <summary>
        /// Every catch block in this class logs through this logger before it turns the exception
        /// into a result model or rethrows it.
        /// </summary>
        private Logger _logger = null;
        /// <summary>
        /// Shared by every method of the instance; no method here opens a context of its own.
        /// </summary>
        private ApoloData.Context _context = null;
        private System.Security.Principal.IPrincipal _currentUser;
        /// <summary>
        /// Type id that CrearDocumento stamps on new headers and uses to pick the sequence row. A
        /// positive IdTipoDocumento on the model later replaces it on the header, but not in the
        /// sequence lookup. The API and edit paths look the type up by name instead.
        /// </summary>
        long idTipoDocumentoRetencion = 6;
        /// <summary>
        /// Used only by GetDatosDocumentElectronico, to fill each line's list of selectable codes.
        /// </summary>
        CatalogosClient catalogosClient;

        public DocumentosRetencionesClient()
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            // Needs an active HTTP request: outside one, HttpContext.Current is null and reading
            // User from it throws, so the client cannot be built from background code.
            _currentUser = HttpContext.Current.User;
            catalogosClient = new CatalogosClient();
        }

        /// <summary>
        /// Validates the model, writes one header and its lines, and returns the same model with
        /// Exitoso, Mensaje and, on success, the new header id. Failures come back on the model
        /// rather than as exceptions.
        /// </summary>
        public DocumentoRetencionModel CrearDocumento(DocumentoRetencionModel modelo)
        {
            // The transaction spans the header insert, the sequence increment and the line
            // inserts. Early validation returns leave it uncommitted, and the end of the using
            // scope discards it; nothing has been saved at that point anyway.
            using var registrationTransaction = _context.Database.BeginTransaction();
            try
            {
                // ASP.NET Identity reads the user id claim as a long. The company comes from the
                // first active user-company link for that id; with no link, usuarioEmpresa is
                // null, the company lookup further down throws, and the catch reports a failure.
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                modelo.Exitoso = true;
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (modelo == null)
                {
                    throw new Exception("El modelo de la retencion no puede ser null");
                }

                // Each failed check clears Exitoso and adds a message. The first check assigns
                // Mensaje and the rest append, so every problem is reported in one pass: a default
                // date plus empty Items gives the date text followed by the item text. The date
                // counts as missing when its text equals the text of the default DateTime value.
                if (modelo.FechaEmision == null || modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta. ";
                }
                // Nullable ids fail when null or not positive; IdPersona is only tested for being
                // positive.
                if (modelo.IdEstablecimiento == null || modelo.IdEstablecimiento<=0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que el establecimiento sea el correcto. ";
                }
                if (modelo.IdPuntoVenta == null || modelo.IdPuntoVenta<=0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que el punto de venta sea el correcto. ";
                }
                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que la persona sea la correcta. ";
                }
                // A null Items list throws here instead of failing the check, and the catch
                // returns the exception message.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Documento debe tener al menos un item agregado. ";
                }
                // Stop before any catalog lookup when a field check failed; nothing has been
                // written yet.
                if (modelo.Exitoso == false)
                {
                    return modelo;
                }

                // The establishment must be active and belong to the user's company. The point of
                // sale must match company, establishment and id, with no Activo filter.
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == modelo.IdTipoDocumento);
                // Every line is saved with this unit row. If no active unit named "Unidad" exists,
                // the line loop throws and the whole transaction rolls back.
                var unidad = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // The sequence row is the counter for one company, document type, establishment
                // and point of sale. Its current value becomes this document's number and is then
                // advanced.
                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c =>
                    c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == idTipoDocumentoRetencion
                    && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                    && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

                // Each missing catalog row replaces any earlier message with a specific one and
                // returns without saving.
                if (establecimiento is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }
                if (puntoVenta is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }
                if (secuencia is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }
                string PeriodoFiscal = "";

                // Fiscal period is a two-digit month, a slash and the year, and a missing month or
                // year falls back to the current one. Example: NumMes 7 with no NumAnio gives
                // "07/" followed by the current year. EditarDocumento builds it the same way, and
                // GetDatosDocumentElectronico splits it back apart.
                PeriodoFiscal = (modelo.NumMes != null ? modelo.NumMes : DateTime.Now.Month).ToString("D2") ?? "";
                PeriodoFiscal = PeriodoFiscal + "/" + (modelo.NumAnio != null ? modelo.NumAnio : DateTime.Now.Year).ToString();

                DocumentoCabeceraRetencion documento = new DocumentoCabeceraRetencion();

                documento.FechaEmision = modelo.FechaEmision;
                documento.Descripcion = modelo.Descripcion;
                documento.IdTipoDocumento = idTipoDocumentoRetencion;

                // The due date is set equal to the emission date, and both address fields take the
                // company's single address.
                documento.FechaVencimiento = modelo.FechaEmision;
                documento.DireccionMatriz = Empresa.Direccion;
                documento.DireccionSucursal = Empresa.Direccion;
                documento.NumDocumento = modelo.NumDocumento;
                documento.Info1Direccion = modelo.Info1Direccion;
                documento.DiasCredito = modelo.DiasCredito;
                documento.CodVendedor = modelo.CodVendedor;
                // Processing flags start false, so the listing filters treat the new document as
                // pending: not authorized, not cancelled, not collected.
                documento.DocFirmado = false;
                documento.DocAutorizado = false;
                documento.DocEnviar = false;
                documento.DocXmlGenerado = false;

                documento.FechaEmisionDocumentoObjetoRetencio = modelo.FechaEmisionDocumentoObjetoRetencio;
                documento.IdTipoDocumentoObjetoRetencion = modelo.IdTipoDocumentoObjetoRetencion;
                documento.IdTiposEmision = modelo.IdTiposEmision;
                documento.NumAutorizacionDocumentoObjetoRetencion = modelo.NumAutorizacionDOcumentoObjetoRetencion;
                // Removes newlines at either end and every dash from the source document number,
                // so "001-002-000000123" with a trailing newline becomes "001002000000123". The
                // API and edit paths store the number as received.
                documento.NumSecuencialDocObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion.Trim('\n', '\r').Replace("-",string.Empty);
                documento.TotalValorRetenido = modelo.TotalValorRetenido;

                // Optional overrides apply only for positive values, and a positive model
                // IdTipoDocumento replaces the fixed type set above. The person id is taken from
                // the lookup, so an inactive or unknown IdPersona throws at that point and rolls
                // everything back.
                if (Empresa != null && Empresa.IdEmpresa > 0)
                    documento.IdEmpresa = Empresa.IdEmpresa;
                if (modelo.IdTipoDocumento > 0)
                    documento.IdTipoDocumento = modelo.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    documento.IdPersona = Persona.IdPersona;
                if (establecimiento.IdEstablecimiento > 0)
                    documento.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                    documento.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                if (modelo.IdTipoDocumentoObjetoRetencion != null && modelo.IdDocumentoCabeceraRetencion > 0)
                    documento.IdTipoDocumentoObjetoRetencion = modelo.IdDocumentoCabeceraRetencion;

                documento.Info2Email = modelo.Info2Email;
                documento.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // The document number is the establishment code, the point-of-sale code and the
                // counter padded to nine digits. Example: codes "001" and "002" with counter 45
                // give "001-002-000000045".
                documento.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                documento.PeriodoFiscal = PeriodoFiscal;
                documento.Activo = true;
                documento.FechaCreacion = DateTime.Now;
                // The header creator is the fixed text "SYSTEM", while the lines below record the
                // request identity's name.
                documento.UsuarioCreacion = "SYSTEM";
                _context.DocumentoCabeceraRetenciones.Add(documento);
                // This save generates the header id that the sequence step and every line need.
                _context.SaveChanges();

                // Advance the counter only once the header has an id, for example from 45 to 46.
                // Because this runs inside the transaction, a later failure rolls back the
                // increment together with the header.
                if (documento.IdDocumentoCabeceraRetencion > 0)
                {
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                    _context.SaveChanges();
                }

                // Each input item becomes a new line tied to the header id, copying code, chosen
                // rate, base and retained total as given; no amounts are recomputed here.
                foreach (var item in modelo.Items)
                {
                    var itemGuardar = new DocumentoDetalleRetencion();
                    itemGuardar.IdDocumentoCabeceraRetencion = documento.IdDocumentoCabeceraRetencion;
                    itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                    itemGuardar.PorcentajeRetencionIngresado = item.PorcentajeSeleccionado;
                    itemGuardar.IdUnidadMedida = unidad.IdUnidadMedida;
                    itemGuardar.BaseImponible = item.BaseImponible;
                    itemGuardar.TotalRetencion = item.TotalRetenido;
                    itemGuardar.DetalleDocumento = item.Descripcion;
                    itemGuardar.Activo = true;
                    itemGuardar.FechaCreacion = DateTime.Now;
                    itemGuardar.UsuarioCreacion = this._currentUser.Identity.Name;
                    this._context.DocumentoDetalleRetenciones.Add(itemGuardar);
                }

                // All lines go in one save. If it fails, the catch rolls back the header and the
                // counter too.
                _context.SaveChanges();

                modelo.IdDocumentoCabeceraRetencion = documento.IdDocumentoCabeceraRetencion;
                modelo.Exitoso = true;
                // Commit only after all three saves have succeeded.
                registrationTransaction.Commit();
                return modelo;
            }
            catch (Exception ex)
            {
                // The log uses Secuencial and IdEmpresa from the incoming model, not the generated
                // values. The model goes back with the exception message as Mensaje.
                _logger.Error("DocumentoRetencionesClient - CrearDocumento: " + ex.Message + " Secuencial:" + modelo.Secuencial + " Empresa: " + modelo.IdEmpresa.ToString());
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                registrationTransaction.Rollback();
                return modelo;
            }
        }

        /// <summary>
        /// Same header-and-lines write as CrearDocumento, for a caller that passes the user id.
        /// Differences: no field checks besides a null model and empty Items, the type id is found
        /// by name, PeriodoFiscal is copied from the model, and the source document number is not
        /// normalized.
        /// </summary>
        public DocumentoRetencionModel CrearDocumentoApi(DocumentoRetencionModel modelo, long idUsuario)
        {
            using var registrationTransaction = _context.Database.BeginTransaction();
            try
            {
                // The company comes from the passed id, not from the request user.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                if (modelo == null)
                {
                    // A null model gives back null rather than a model with Exitoso false, so
                    // there is no Mensaje to read.
                    return null;
                }

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == modelo.IdTipoDocumento);
                var unidad = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // Type id found by its name. With no such row, FirstOrDefault yields null, reading
                // IdTipoDocumento throws, and the catch reports the failure.
                var idTipoDocRetencion = _context.TipoDocumentos.Where(x => x.Nombre == "Comprobante de retención").FirstOrDefault().IdTipoDocumento;

                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c =>
                    c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == idTipoDocRetencion
                    && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                    && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

                // Same missing-catalog checks as in CrearDocumento, each returning with its own
                // message.
                if (establecimiento is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }
                if (puntoVenta is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }
                if (secuencia is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }
                // Unlike CrearDocumento, empty Items is checked only after the catalog checks, and
                // it has its own message.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                // Header fields are filled as in CrearDocumento, except for the type, the fiscal
                // period and the source document number.
                DocumentoCabeceraRetencion documento = new DocumentoCabeceraRetencion();

                documento.FechaEmision = modelo.FechaEmision;
                documento.Descripcion = modelo.Descripcion;
                documento.IdTipoDocumento = idTipoDocRetencion;

                documento.FechaVencimiento = modelo.FechaEmision;
                documento.DireccionMatriz = Empresa.Direccion;
                documento.DireccionSucursal = Empresa.Direccion;
                documento.NumDocumento = modelo.NumDocumento;
                documento.Info1Direccion = modelo.Info1Direccion;
                documento.DiasCredito = modelo.DiasCredito;
                documento.CodVendedor = modelo.CodVendedor;
                documento.DocFirmado = false;
                documento.DocAutorizado = false;
                documento.DocEnviar = false;
                documento.DocXmlGenerado = false;

                documento.FechaEmisionDocumentoObjetoRetencio = modelo.FechaEmisionDocumentoObjetoRetencio;
                documento.IdTipoDocumentoObjetoRetencion = modelo.IdTipoDocumentoObjetoRetencion;
                documento.IdTiposEmision = modelo.IdTiposEmision;
                documento.NumAutorizacionDocumentoObjetoRetencion = modelo.NumAutorizacionDOcumentoObjetoRetencion;
                documento.NumSecuencialDocObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion;
                documento.TotalValorRetenido = modelo.TotalValorRetenido;

                if (Empresa != null && Empresa.IdEmpresa > 0)
                    documento.IdEmpresa = Empresa.IdEmpresa;
                if (modelo.IdTipoDocumento > 0)
                    documento.IdTipoDocumento = modelo.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    documento.IdPersona = Persona.IdPersona;
                if (establecimiento.IdEstablecimiento > 0)
                    documento.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                    documento.IdPuntoVenta = puntoVenta.IdPuntoVenta;

                documento.Info2Email = modelo.Info2Email;
                documento.ClaveAccesoXML = modelo.ClaveAccesoXML;
                documento.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                // Copied as sent, without the current-month and current-year fallback that
                // CrearDocumento applies.
                documento.PeriodoFiscal = modelo.PeriodoFiscal;
                documento.Activo = true;
                documento.FechaCreacion = DateTime.Now;
                documento.UsuarioCreacion = "SYSTEM";
                _context.DocumentoCabeceraRetenciones.Add(documento);
                _context.SaveChanges();

                // As in CrearDocumento, the counter moves only after the header id exists, and the
                // transaction undoes it on a later failure.
                if (documento.IdDocumentoCabeceraRetencion > 0)
                {
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                    _context.SaveChanges();
                }

                foreach (var item in modelo.Items)
                {
                    var itemGuardar = new DocumentoDetalleRetencion();
                    itemGuardar.IdDocumentoCabeceraRetencion = documento.IdDocumentoCabeceraRetencion;
                    itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                    itemGuardar.PorcentajeRetencionIngresado = item.PorcentajeSeleccionado;
                    itemGuardar.IdUnidadMedida = unidad.IdUnidadMedida;
                    itemGuardar.BaseImponible = item.BaseImponible;
                    itemGuardar.TotalRetencion = item.TotalRetenido;
                    itemGuardar.DetalleDocumento = item.Descripcion;
                    itemGuardar.Activo = true;
                    itemGuardar.FechaCreacion = DateTime.Now;
                    // Line creators still come from the request identity, not from idUsuario.
                    itemGuardar.UsuarioCreacion = this._currentUser.Identity.Name;
                    this._context.DocumentoDetalleRetenciones.Add(itemGuardar);
                }

                _context.SaveChanges();

                modelo.IdDocumentoCabeceraRetencion = documento.IdDocumentoCabeceraRetencion;
                modelo.Exitoso = true;
                registrationTransaction.Commit();
                return modelo;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here; the model carries the same text back.
                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                registrationTransaction.Rollback();
                return modelo;
            }
        }

        /// <summary>
        /// Rewrites an existing header of the user's company from the model and reconciles its
        /// lines, all in one transaction. Lines missing from the model are deactivated, known ones
        /// are updated and new ones are added.
        /// </summary>
        public DocumentoRetencionModel EditarDocumento(DocumentoRetencionModel modelo)
        {
            using var registrationTransaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The company filter limits edits to the user's own company's documents. An id
                // outside it gives null, the field assignments below then throw, and the catch
                // reports a failure.
                var registro = this._context.DocumentoCabeceraRetenciones.FirstOrDefault(c => c.IdDocumentoCabeceraRetencion == modelo.IdDocumentoCabeceraRetencion && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                if (registro != null)
                {
                    // An authorized document is not edited. Null is returned here, unlike the
                    // failed model that the other checks return.
                    if (registro.DocAutorizado != null && (bool)registro.DocAutorizado)
                    {
                        return null;
                    }
                }

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == modelo.IdTipoDocumento);
                var unidad = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // Type found by name, as in the API path; if the name is missing, this throws and
                // the catch reports it.
                var idTipoDocRetencion = _context.TipoDocumentos.Where(x => x.Nombre == "Comprobante de retención").FirstOrDefault().IdTipoDocumento;
                
                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c =>
                    c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == idTipoDocRetencion
                    && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                    && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

                if (establecimiento is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }
                if (puntoVenta is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }
                if (secuencia is null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }
                string PeriodoFiscal = "";

                PeriodoFiscal = (modelo.NumMes != null ? modelo.NumMes : DateTime.Now.Month).ToString("D2") ?? "";
                PeriodoFiscal = PeriodoFiscal + "/" + (modelo.NumAnio != null ? modelo.NumAnio : DateTime.Now.Year).ToString();

                // Every field is overwritten from the model, so a field the model leaves empty is
                // cleared on the stored header.
                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.IdTipoDocumento = idTipoDocRetencion;

                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocumento = modelo.NumDocumento;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.DiasCredito = modelo.DiasCredito;
                registro.CodVendedor = modelo.CodVendedor;
                // Editing resets every processing flag to false, so an edited document shows as
                // pending again in the list filters.
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;

                registro.FechaEmisionDocumentoObjetoRetencio = modelo.FechaEmisionDocumentoObjetoRetencio;
                registro.IdTipoDocumentoObjetoRetencion = modelo.IdTipoDocumentoObjetoRetencion;
                registro.IdTiposEmision = modelo.IdTiposEmision;
                registro.NumAutorizacionDocumentoObjetoRetencion = modelo.NumAutorizacionDOcumentoObjetoRetencion;
                registro.NumSecuencialDocObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion;
                registro.TotalValorRetenido = modelo.TotalValorRetenido;

                if (Empresa != null && Empresa.IdEmpresa > 0)
                    registro.IdEmpresa = Empresa.IdEmpresa;
                if (modelo.IdTipoDocumento > 0)
                    registro.IdTipoDocumento = modelo.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    registro.IdPersona = Persona.IdPersona;
                if (establecimiento.IdEstablecimiento > 0)
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                    registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // Only a header that still has no number takes one from the sequence; numbered
                // headers keep theirs and leave the counter alone. The increment is stored by the
                // SaveChanges below.
                if (registro.Secuencial == null || registro.Secuencial == "")
                {
                    registro.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                    if (registro.IdDocumentoCabeceraRetencion > 0)
                    {
                        secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                    }
                }
                // The period is rebuilt from NumMes and NumAnio, with the same current-date
                // fallback as on create.
                registro.PeriodoFiscal = PeriodoFiscal;
                registro.NumSecuencialDocObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion;
                registro.Activo = true;
                registro.FechaModificacion = DateTime.Now;
                registro.UsuarioModificacion = this._currentUser.Identity.Name;

                // Saves the header changes and any counter increment before the lines are
                // reconciled.
                _context.SaveChanges();

                // Ids of stored lines that the model still carries; items with id 0 or less are
                // new lines.
                var idsDetalle = modelo.Items.Where(x => x.IdDocumentoDetalleRetencion > 0).Select(c => c.IdDocumentoDetalleRetencion).ToList();
                var itemsEliminar = _context.DocumentoDetalleRetenciones.Where(x => !idsDetalle.Contains(x.IdDocumentoDetalleRetencion) && x.IdDocumentoCabeceraRetencion == registro.IdDocumentoCabeceraRetencion).ToList();

                foreach (var itemEliminar in itemsEliminar)
                {
                    itemEliminar.Activo = false;
                    itemEliminar.FechaEliminacion = DateTime.Now;
                    itemEliminar.UsuarioEliminacion = this._currentUser.Identity.Name;
                }
                // Deactivations are saved before the loop, which looks lines up again by id.
                _context.SaveChanges();

                foreach (var item in modelo.Items)
                {
                    // Matches on both line id and header id, so an id from another header, or 0,
                    // creates a new line instead.
                    var itemGuardar = _context.DocumentoDetalleRetenciones.FirstOrDefault(x => x.IdDocumentoDetalleRetencion == item.IdDocumentoDetalleRetencion && x.IdDocumentoCabeceraRetencion == registro.IdDocumentoCabeceraRetencion);
                    if (itemGuardar != null)
                    {
                        itemGuardar.IdDocumentoCabeceraRetencion = registro.IdDocumentoCabeceraRetencion;
                        itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                        itemGuardar.PorcentajeRetencionIngresado = item.PorcentajeSeleccionado;
                        itemGuardar.IdUnidadMedida = unidad.IdUnidadMedida;
                        itemGuardar.BaseImponible = item.BaseImponible;
                        itemGuardar.TotalRetencion = item.TotalRetenido;
                        itemGuardar.DetalleDocumento = item.Descripcion;
                        // Setting Activo true revives a line that an earlier edit deactivated, if
                        // its id comes back in the model.
                        itemGuardar.Activo = true;
                        itemGuardar.FechaModificacion = DateTime.Now;
                        itemGuardar.UsuarioModificacion = this._currentUser.Identity.Name;
                    }
                    else
                    {
                        itemGuardar = new DocumentoDetalleRetencion();
                        itemGuardar.IdDocumentoCabeceraRetencion = registro.IdDocumentoCabeceraRetencion;
                        itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                        itemGuardar.PorcentajeRetencionIngresado = item.PorcentajeSeleccionado;
                        itemGuardar.IdUnidadMedida = unidad.IdUnidadMedida;
                        itemGuardar.BaseImponible = item.BaseImponible;
                        itemGuardar.TotalRetencion = item.TotalRetenido;
                        itemGuardar.DetalleDocumento = item.Descripcion;
                        itemGuardar.Activo = true;
                        itemGuardar.FechaCreacion = DateTime.Now;
                        itemGuardar.UsuarioCreacion = this._currentUser.Identity.Name;
                        this._context.DocumentoDetalleRetenciones.Add(itemGuardar);
                    }
                }

                // Updates and inserts are saved together and then committed with the header.
                _context.SaveChanges();

                modelo.IdDocumentoCabeceraRetencion = registro.IdDocumentoCabeceraRetencion;
                modelo.Exitoso = true;
                registrationTransaction.Commit();
                return modelo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                registrationTransaction.Rollback();
                return modelo;
            }
        }

        /// <summary>
        /// Find looks up by primary key and can return an entity the context already tracks. An
        /// unknown id gives an empty string.
        /// </summary>
        public string GetDescripcionCodigo(long id)
        {
            var retorno = "";
            var codigoDescripcion = _context.CodigosRetencion.Find(id);
            if(codigoDescripcion != null)
            {
                retorno = codigoDescripcion.DescripcionRetencion;
            }
            return retorno;
        }

        /// <summary>
        /// Formats the allowed rates for display. Example: a maximum rate 12.00 gives "Hasta: 12.00
        /// %", and fixed rates 1.00 and 2.75 give "1.00%, 2.75 %".
        /// </summary>
        public string GetPorcentajes(long id, string FechaAplica)
        {
            string registros;
            List<string> porcentajes = GetListPorcentajes(id, FechaAplica, out bool EsValorMaximo);

            if(EsValorMaximo)
            {
                registros = "Hasta: " + string.Join(", ", porcentajes.ToArray()) + " %";
            }else
            {
                registros = string.Join("%, ", porcentajes.ToArray()) + " %";
            }
            return registros;
        }

        private List<string> GetListPorcentajes(long id, string FechaAplica, out bool EsValorMaximo)
        {
            // The date text is parsed with the current culture before the try, so a bad date
            // throws without being logged here.
            var fecha = DateTime.Parse(FechaAplica);
            List<string> porcentajes = new List<string>();
            EsValorMaximo = false;
            // An unknown code id skips the loop and returns an empty list with EsValorMaximo
            // false.
            var porCodigoRetencion = _context.CodigosRetencion.Find(id);

            try
            {
                if (porCodigoRetencion != null)
                {
                    foreach (var porcentajecodigo in porCodigoRetencion.PorcentajesCodigoRetencion)
                    {
                        // A rate applies when it is active and the date is on or after
                        // AplicaDesde, with either no end or an end on or after the date. Values
                        // are multiplied by 100 and written as "0.00", so 0.0275 becomes "2.75".
                        if (fecha >= porcentajecodigo.AplicaDesde && porcentajecodigo.AplicaHasta == null && porcentajecodigo.Activo == true)
                        {
                            // A maximum-type rate stops the scan: the list returns at once with it
                            // as the last entry, and EsValorMaximo tells callers to treat it as an
                            // upper bound.
                            if (porcentajecodigo.EsValorMaximo == true)
                            {
                                EsValorMaximo = true;
                                var porcentaje = porcentajecodigo.Porcentaje * 100;
                                string valor = porcentaje.ToString("0.00");
                                porcentajes.Add(valor);
                                return porcentajes;
                            }
                            else
                            {
                                var porcentaje = porcentajecodigo.Porcentaje * 100;
                                string valor = porcentaje.ToString("0.00");
                                porcentajes.Add(valor);
                            }
                        }
                        else if (porcentajecodigo.AplicaDesde != null && fecha >= porcentajecodigo.AplicaDesde && fecha <= porcentajecodigo.AplicaHasta && porcentajecodigo.Activo == true)
                        {
                            if (porcentajecodigo.EsValorMaximo == true)
                            {
                                EsValorMaximo = true;
                                var porcentaje = porcentajecodigo.Porcentaje * 100;
                                string valor = porcentaje.ToString("0.00");
                                porcentajes.Add(valor);
                                return porcentajes;
                            }
                            else
                            {
                                var porcentaje = porcentajecodigo.Porcentaje * 100;
                                string valor = porcentaje.ToString("0.00");
                                porcentajes.Add(valor);
                            }
                        }
                        else if (porcentajecodigo.AplicaDesde == null && porcentajecodigo.AplicaHasta == null)
                        {
                            throw new Exception("Error en registro seleccionado. Notificar al área de Soporte");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack, then rethrows to the caller.
                _logger.Error("RetencionesCliente - GetPorcentajes: " + ex.Message + " Trace: " + ex.StackTrace);
                throw ex;
            }
            return porcentajes;
        }

        /// <summary>
        /// Checks a rate typed by the user against the code's rates on a date and, when a base is
        /// given, computes the retained amount. Any rejection returns Exitoso false with a message;
        /// parse and lookup exceptions end in a generic message.
        /// </summary>
        public PeticionPorcentajeCodigoModel ValidarObtenerPorcentajeCodigo(long id, string porcentaje, string baseImponible, string fechaAplicacion)
        {
            try
            {
                decimal nuevoValorPorcentaje = 0;
                decimal nuevoBaseImponible = 0;
                decimal valorPorcentajeBD = 0;
                bool ingresoBaseImponible = false;

                // The rate text is required and parsed with the current culture. The base text is
                // optional, and only a base that parses is used in the product.
                if (!decimal.TryParse(porcentaje, out nuevoValorPorcentaje))
                {
                    return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "Valor de porcentaje debe ser numerico." };
                }
                if (!string.IsNullOrEmpty(baseImponible))
                {
                    if (!decimal.TryParse(baseImponible, out nuevoBaseImponible))
                    {
                        return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "Valor de base imponible debe ser numerico." };
                    }
                    ingresoBaseImponible = true;
                }
                // Works in fractions: "2.75" becomes 0.0275, and list entries are divided the same
                // way below.
                nuevoValorPorcentaje = nuevoValorPorcentaje / 100;

                bool esValorMaximo;
                var porcentajes = GetListPorcentajes(id, fechaAplicacion, out esValorMaximo);

                if (porcentajes.Count() > 0)
                {
                    // With a maximum rate, the first entry decides and returns either way. With
                    // fixed rates, each entry is compared for equality until one matches or the
                    // last is reached.
                    foreach (var retencionCodigo in porcentajes)
                    {
                        // The list text came from "0.00" in the current culture, so parsing it
                        // back in the same culture restores the value.
                        decimal.TryParse(retencionCodigo, out valorPorcentajeBD);
                        valorPorcentajeBD = valorPorcentajeBD / 100;

                        if (esValorMaximo)
                        {
                            // Example: limit "12.00", input "10" and base "200" give 0.10 ≤ 0.12
                            // and an amount of 0.10 × 200 = 20, shown as "20.00". The returned
                            // Porcentaje is the stored limit, not the input, and the product is
                            // only rounded by the format.
                            if (nuevoValorPorcentaje <= valorPorcentajeBD)
                            {
                                if (ingresoBaseImponible)
                                {
                                    nuevoBaseImponible = nuevoValorPorcentaje * nuevoBaseImponible;
                                }
                                return new PeticionPorcentajeCodigoModel()
                                {
                                    Porcentaje = valorPorcentajeBD,
                                        CalculoSiHayBase = nuevoBaseImponible.ToString("F")
                                };
                            }
                            else
                            {
                                return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "Porcentaje debe ser menor a " + valorPorcentajeBD.ToString() + "%"};
                            }
                        }
                        else
                        {
                            // Example: rates "1.00" and "2.75", input "2.75" and base "1000" match
                            // at 0.0275 and give an amount of 27.50 with Porcentaje 2.75.
                            // decimal.Round rounds midpoints to even.
                            if (valorPorcentajeBD == nuevoValorPorcentaje)
                            {
                                if (ingresoBaseImponible)
                                {
                                    nuevoBaseImponible = decimal.Round(nuevoValorPorcentaje * nuevoBaseImponible, 2);
                                }
                                return new PeticionPorcentajeCodigoModel() { Porcentaje = Convert.ToDecimal(retencionCodigo),
                                            CalculoSiHayBase = nuevoBaseImponible.ToString("F")
                                };
                            }
                            else if (retencionCodigo == porcentajes.Last())
                            {
                                var listaValidos = "";
                                foreach (var valor in porcentajes)
                                {
                                    var val = Convert.ToDecimal(valor).ToString("00.00");
                                    listaValidos = listaValidos + val + "%, ";
                                }
                                return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "No existe porcentaje para el codigo ingresado. Porcentajes validos " + listaValidos };
                            }
                        }
                    }
                }
                // Reached when no rate applies on the date.
                return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "No existe porcentaje para el codigo ingresado." };
            }
            catch (Exception ex)
            {
                // Any exception, including a bad date or the no-bounds error rethrown by
                // GetListPorcentajes, becomes a generic message here.
                _logger.Error("RetencionesCliente - ValidarObtenerPorcentajeCodigo: " + ex.Message + " " + ex.StackTrace);
                return new PeticionPorcentajeCodigoModel() { Exitoso = false, Mensaje = "Error al ingresar dato." };
            }
        }

        public DocumentosRetencionesTotales CalcularTotalesItems(List<ItemDocumentoDetalleRetencionModel> items, long IdEmpresa)
        {
            try
            {
                decimal valorTotalRetencion = 0;
                var modelo = new DocumentosRetencionesTotales();

                foreach (var item in items)
                {
                    // The total is the sum of each item's amount rounded to cents: 2.75% of 1000
                    // is 27.50, and 1% of 333.33 is 3.3333, rounded to 3.33, for a total of 30.83.
                    // Rounding each item first can differ from rounding the sum, and midpoints go
                    // to even.
                    var itemPorcentaje = (item.PorcentajeSeleccionado/100);
                    valorTotalRetencion = valorTotalRetencion + decimal.Round(itemPorcentaje * item.BaseImponible, 2);
                }

                return new DocumentosRetencionesTotales() { TotalRetenido = valorTotalRetencion };
            }
            catch (Exception ex)
            {
                // A null list or item ends here with a failure message and no total.
                _logger.Error(ex.Message);
                return new DocumentosRetencionesTotales() { Exitoso = false, Mensaje = "Error al calcular totales de items seleccionados" };
            }
        }

        /// <summary>
        /// Lists the active headers of the user's company, filtered by emission date, number, type,
        /// person and state text, each with its active lines and derived error entries.
        /// </summary>
        public IEnumerable<DocumentoRetencionModel> ListarDocumentosElectronicosRetencion(DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion, string codigo, long? idTipoDocumento = null, long? idPersona = null)
        {
            var IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var data = _context.DocumentoCabeceraRetenciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            // The date range applies only when both bounds are given. TruncateTime compares date
            // parts, so both ends are inclusive whole days.
            if (fechaDesde != null && fechaHasta != null)
            {
                data = data.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde     && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
            }
            // A chosen number restarts from all active headers of the company, which drops the
            // date range; the type and person filters after it still apply. The text "Seleccione
            // un codigo" counts as no choice.
            if(!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                data = _context.DocumentoCabeceraRetenciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa 
                    && x.Secuencial == codigo);
            }
            if (idTipoDocumento != null && idTipoDocumento != 0)
            {
                data = data.Where(x => x.IdTipoDocumento == idTipoDocumento);
            }
            if (idPersona != null && idPersona != 0)
                    data = data.Where(x => x.IdPersona == idPersona);

            // The projection runs in the database, sorted by creation day with the newest first
            // and no set order within a day.
            var registros = data.Select(x => new DocumentoRetencionModel()
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoCabeceraRetencion = x.IdDocumentoCabeceraRetencion,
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
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                DiasCredito = x.DiasCredito ?? 0,
                FechaRegistro = x.FechaCreacion.Value,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado,
                FechaEmisionDocumentoObjetoRetencio = x.FechaEmisionDocumentoObjetoRetencio,
                NumAutorizacionDOcumentoObjetoRetencion = x.NumAutorizacionDocumentoObjetoRetencion,
                IdTiposEmision = x.IdTiposEmision,
                TotalValorRetenido = x.TotalValorRetenido,
                NombrePersona = x.Persona.NombreComercial
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            // State filters run in memory on the projected flags. Unknown text, or "Documentos
            // Totales", keeps the list as it is.
            if (!String.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    case "Documentos Emitidos":
                        registros = registros.Where(x => (x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false)).ToList();
                        break;
                    case "Documentos Pendientes":
                        registros = registros.Where(x => ((x.DocAutorizado == null || x.DocAutorizado == false) && x.DocAnulado == false && x.DocCobrado == false)).ToList();
                        break;
                    case "Documentos Anulados":
                        registros = registros.Where(x => x.DocAnulado == true).ToList();
                        break;
                    case "Documentos Cobrados":
                        registros = registros.Where(x => x.DocCobrado == true).ToList();
                        break;
                    case "Documentos Totales":
                        registros = registros.ToList();
                        break;
                    default:
                        break;
                }
            }
            foreach (var documento in registros)
            {
                // One query per listed document loads its active lines; CodigoRetencion and
                // TipoRetencion are read through each line's navigation properties.
                foreach (var item in _context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == documento.IdDocumentoCabeceraRetencion && x.Activo).ToList())
                {
                    var itemGuardar = new ItemDocumentoDetalleRetencionModel();
                    itemGuardar.IdDocumentoRetencion = item.IdDocumentoCabeceraRetencion;
                    itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                    itemGuardar.IdTipoRetencion = item.CodigoRetencion.IdTipoRetencion;
                    itemGuardar.PorcentajeSeleccionado = item.PorcentajeRetencionIngresado;
                    itemGuardar.DescripcionCodigo = item.CodigoRetencion.DescripcionRetencion;
                    itemGuardar.BaseImponible = item.BaseImponible;
                    itemGuardar.TotalRetenido = item.TotalRetencion;
                    itemGuardar.TotalRetenido = item.TotalRetencion;
                    itemGuardar.NombreTipoRetencion = item.CodigoRetencion.TipoRetencion.Tipo;
                    itemGuardar.CodigoRetencion = item.CodigoRetencion.Codigo;
                    itemGuardar.NombreProducto = item?.CodigoRetencion?.DescripcionRetencion;
                    documento.Items.Add(itemGuardar);
                }
            }
            // Fills ErroresDocumentos on each document, which GetConteoDocumentos uses for its
            // error-based counts.
            ObtenerErroresDocumentos(registros);
            return registros;
        }

        /// <summary>
        /// API counterpart of ListarDocumentosElectronicosRetencion, with the filters in one object
        /// and the user id passed in. It wraps the list in the result type and builds no error
        /// entries.
        /// </summary>
        public ListarDocumentosRetenciones ListarDocumentosElectronicosRetencionApi(FiltrosDocumentosElectronicosModel filtros, long idUsuario)
        {
            ListarDocumentosRetenciones retorno = new ListarDocumentosRetenciones();
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var data = _context.DocumentoCabeceraRetenciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            if (filtros.Desde != null && filtros.Hasta!=null)
            {
                data = data.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }
            if (!string.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                data = _context.DocumentoCabeceraRetenciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa
                    && x.Secuencial == filtros.Codigo);
            }
            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0)
            {
                data = data.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
            }

            if (filtros.IdPersona != null && filtros.IdPersona != 0)
                data = data.Where(x => x.IdPersona == filtros.IdPersona);

            retorno.Retenciones = data.Select(x => new DocumentoRetencionModel()
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoCabeceraRetencion = x.IdDocumentoCabeceraRetencion,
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
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                DiasCredito = x.DiasCredito ?? 0,
                FechaRegistro = x.FechaCreacion.Value,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado,
                FechaEmisionDocumentoObjetoRetencio = x.FechaEmisionDocumentoObjetoRetencio,
                NumAutorizacionDOcumentoObjetoRetencion = x.NumAutorizacionDocumentoObjetoRetencion,
                IdTiposEmision = x.IdTiposEmision,
                TotalValorRetenido = x.TotalValorRetenido,
                NombrePersona = x.Persona.NombreComercial
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            if (!String.IsNullOrEmpty(filtros.TipoSeleccion))
            {
                switch (filtros.TipoSeleccion)
                {
                    case "Documentos Emitidos":
                        retorno.Retenciones = retorno.Retenciones.Where(x => (x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false)).ToList();
                        break;
                    case "Documentos Pendientes":
                        retorno.Retenciones = retorno.Retenciones.Where(x => ((x.DocAutorizado == null || x.DocAutorizado == false) && x.DocAnulado == false && x.DocCobrado == false)).ToList();
                        break;
                    case "Documentos Anulados":
                        retorno.Retenciones = retorno.Retenciones.Where(x => x.DocAnulado == true).ToList();
                        break;
                    case "Documentos Cobrados":
                        retorno.Retenciones = retorno.Retenciones.Where(x => x.DocCobrado == true).ToList();
                        break;
                    case "Documentos Totales":
                        retorno.Retenciones = retorno.Retenciones.ToList();
                        break;
                    default:
                        break;
                }
            }
            foreach (var documento in retorno.Retenciones)
            {
                foreach (var item in _context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == documento.IdDocumentoCabeceraRetencion && x.Activo).ToList())
                {
                    var itemGuardar = new ItemDocumentoDetalleRetencionModel();
                    itemGuardar.IdDocumentoRetencion = item.IdDocumentoCabeceraRetencion;
                    itemGuardar.IdCodigoRetencion = item.IdCodigoRetencion;
                    itemGuardar.IdTipoRetencion = item.CodigoRetencion.IdTipoRetencion;
                    itemGuardar.PorcentajeSeleccionado = item.PorcentajeRetencionIngresado;
                    itemGuardar.DescripcionCodigo = item.CodigoRetencion.DescripcionRetencion;
                    itemGuardar.BaseImponible = item.BaseImponible;
                    itemGuardar.TotalRetenido = item.TotalRetencion;
                    itemGuardar.TotalRetenido = item.TotalRetencion;
                    itemGuardar.NombreTipoRetencion = item.CodigoRetencion.TipoRetencion.Tipo;
                    itemGuardar.CodigoRetencion = item.CodigoRetencion.Codigo;
                    documento.Items.Add(itemGuardar);
                }
            }
            return retorno;
        }

        /// <summary>
        /// Loads one header and its active lines into a model for display or editing. A header of
        /// another company gives an empty model; an unknown id or a missing person throws and also
        /// ends in an empty model.
        /// </summary>
        public DocumentoRetencionModel GetDatosDocumentElectronico(long idDocumentoRetencionCabecera)
        {
            try
            {
                DocumentoRetencionModel documento = new DocumentoRetencionModel();
                var docCabecera = _context.DocumentoCabeceraRetenciones.Find(idDocumentoRetencionCabecera);
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa)
                    return new DocumentoRetencionModel();
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa);
                var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento);
                var Establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                var UnidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                documento.IdDocumentoCabeceraRetencion = idDocumentoRetencionCabecera;
                documento.IdTipoDocumento = docCabecera.IdTipoDocumento;
                documento.IdEmpresa = docCabecera.IdEmpresa;
                documento.IdEstablecimiento = docCabecera.IdEstablecimiento;
                documento.IdPuntoVenta = docCabecera.IdPuntoVenta;
                documento.FechaEmision = docCabecera.FechaEmision;
                documento.IdPersona = Persona.IdPersona;
                documento.Descripcion = docCabecera.Descripcion;
                documento.FechaEmision = docCabecera.FechaEmision;
                documento.DireccionMatriz = Empresa.Direccion;
                documento.DireccionSucursal = Empresa.Direccion;
                documento.Info1Direccion = docCabecera.Info1Direccion;
                documento.Info2Email = docCabecera.Info2Email;
                documento.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                documento.Secuencial = docCabecera.Secuencial;
                documento.TotalValorRetenido = docCabecera.TotalValorRetenido;
                documento.Secuencial = docCabecera.Secuencial;
                documento.DiasCredito = docCabecera.DiasCredito;
                documento.IdTipoDocumentoObjetoRetencion = docCabecera.IdTipoDocumentoObjetoRetencion;
                documento.IdTiposEmision = docCabecera.IdTiposEmision;
                documento.NumAutorizacionDOcumentoObjetoRetencion = docCabecera.NumAutorizacionDocumentoObjetoRetencion;
                documento.NumSecuencialDocObjetoRetencion = docCabecera.NumSecuencialDocObjetoRetencion;
                documento.FechaEmisionDocumentoObjetoRetencio = docCabecera.FechaEmisionDocumentoObjetoRetencio;

                // PeriodoFiscal is split at '/' into month and year, so "07" becomes 7. A value
                // without a slash or with non-digits throws and is caught below.
                var fiscal = docCabecera.PeriodoFiscal.Split('/');
                documento.NumMes = Convert.ToInt32(fiscal[0]);
                documento.NumAnio = Convert.ToInt32(fiscal[1]);

                // The display name is the RUC followed by the business name, unlike the list,
                // which shows NombreComercial.
                documento.NombrePersona = Persona.Ruc + " " + Persona.RazonSocial;
                documento.CodVendedor = docCabecera.CodVendedor;

                documento.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                documento.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                documento.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                documento.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                documento.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                documento.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;

                documento.DocAnulado = docCabecera.DocAnulado;
                documento.DocFirmado = docCabecera.DocFirmado;
                documento.DocAutorizado = docCabecera.DocAutorizado;
                documento.DocEnviar = docCabecera.DocEnviar;
                documento.DocFirmado = docCabecera.DocFirmado;
                documento.DocRecibido = docCabecera.DocRecibido;
                documento.DocRide = docCabecera.DocRide;
                documento.DocXmlGenerado = docCabecera.DocXmlGenerado;

                if (docCabecera.IdTipoDocumentoObjetoRetencion != null)
                    documento.IdTipoDocumentoObjetoRetencion = docCabecera.IdTipoDocumentoObjetoRetencion;

                if (docCabecera.IdTipoDocumentoModificado != null)
                    documento.IdTipoDocumentoModificado = docCabecera.IdTipoDocumentoModificado;


                // Only active lines are read, so lines deactivated by edits are neither shown nor
                // summed.
                List<DocumentoDetalleRetencion> items = _context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == docCabecera.IdDocumentoCabeceraRetencion
                                                                                                 && x.Activo == true).ToList();

                decimal valorRetenido = 0;

                foreach (DocumentoDetalleRetencion item in items)
                {
                    var itemModelo = new ItemDocumentoDetalleRetencionModel();
                    itemModelo.IdDocumentoRetencion = item.IdDocumentoCabeceraRetencion;
                    itemModelo.IdCodigoRetencion = item.IdCodigoRetencion;
                    itemModelo.IdTipoRetencion = item.CodigoRetencion.IdTipoRetencion;
                    itemModelo.PorcentajeSeleccionado = item.PorcentajeRetencionIngresado;
                    itemModelo.DescripcionCodigo = item.CodigoRetencion.DescripcionRetencion;
                    itemModelo.BaseImponible = item.BaseImponible;
                    itemModelo.TotalRetenido = item.TotalRetencion;
                    itemModelo.TipoSeleccion = item.CodigoRetencion.TipoRetencion.Tipo;
                    itemModelo.NombreTipoRetencion = item.CodigoRetencion.TipoRetencion.Tipo;
                    itemModelo.CodigoRetencion = item.CodigoRetencion.Codigo;
                    // Each line gets the selectable codes of its retention type, queried with a
                    // fixed date literal rather than the document's own date.
                    itemModelo.Codigos = catalogosClient.GetCodigosRetencion(item.CodigoRetencion.TipoRetencion.Tipo,"2024-03-01");
                    valorRetenido += item.TotalRetencion;

                    documento.Items.Add(itemModelo);
                }
                // A header with no stored total gets the sum of its active line totals saved now.
                // This read therefore also writes, along with anything else the shared context
                // tracks.
                if (docCabecera.TotalValorRetenido == null)
                    docCabecera.TotalValorRetenido = valorRetenido;
                _context.SaveChanges();
                documento.TotalValorRetenido = docCabecera.TotalValorRetenido;
                return documento;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new DocumentoRetencionModel();
            }
        }

        /// <summary>
        /// Counts a listed set by state. The NoEnviados and Errores counts read ErroresDocumentos,
        /// so the list must already have passed through an error builder for those counts to
        /// reflect errors.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoRetencionModel> listaDocumentos)
        {
            DocumentosElectronicosConteoPorGrupoModel modelo = new DocumentosElectronicosConteoPorGrupoModel();
            modelo.NumDocsEmitidos = listaDocumentos.Where(x => (x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false)).Count();
            // Not yet authorized, not cancelled, not collected, and with no error entries.
            modelo.NumDocsNoEnviados = listaDocumentos.Where(x => ((x.DocAutorizado == null || x.DocAutorizado == false) && x.DocAnulado == false && x.DocCobrado == false && !x.ErroresDocumentos.Any())).Count();
            modelo.NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado == true).Count();
            // Cobrados also requires authorization. Emitidos excludes collected documents, so
            // those two groups never overlap.
            modelo.NumDocsCobrados = listaDocumentos.Where(x => x.DocCobrado == true && x.DocAutorizado == true).Count();
            // The errors group needs DocAutorizado explicitly false and at least one entry.
            modelo.NumDocsErrores = listaDocumentos.Where(x => (x.DocAutorizado == false && x.ErroresDocumentos.Any())).Count();
            return modelo;
        }

        /// <summary>
        /// Builds error entries for one document. A message counts only if its step flag is
        /// explicitly false and, for every step except reception, the document is not authorized.
        /// Entries are appended, so a second call adds them again. Example: a Ride message with
        /// DocRide false and DocAutorizado null gives one "Error Ride" entry.
        /// </summary>
        public List<ErroresDocumentosRetenciones> ObtenerErroresDocumento(DocumentoRetencionModel doc)
        {
            if (doc!=null)
            {
                // The first entry object is used only for the email case; each later case creates
                // its own.
                var nuevoError = new ErroresDocumentosRetenciones();
                if ((!String.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado) && doc.DocAutorizado != true 
                    && (doc.DocEnviar != null && doc.DocEnviar !=true)))
                {
                    nuevoError.TipoError = "Envio Correo";
                    nuevoError.Error = doc.MensajeErrorCorreoEnviado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocAutorizado) && doc.DocAutorizado != true 
                    && (doc.DocAutorizado != null && doc.DocAutorizado !=true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Autorización Documento";
                    nuevoError.Error = doc.MensajeErrorDocAutorizado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocRecibido) && (doc.DocRecibido != null && doc.DocRecibido != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Recepción Documento";
                    nuevoError.Error = doc.MensajeErrorDocRecibido;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocRide) && doc.DocAutorizado!=true && 
                    (doc.DocRide != null && doc.DocRide != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error Ride";
                    nuevoError.Error = doc.MensajeErrorDocRide;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado) && doc.DocAutorizado != true 
                    && (doc.DocXmlGenerado != null && doc.DocXmlGenerado !=true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error generación XML";
                    nuevoError.Error = doc.MensajeErrorDocXmlGenerado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorocFirmado) && doc.DocAutorizado != true && 
                    (doc.DocFirmado != null && doc.DocFirmado != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error firma documento";
                    nuevoError.Error = doc.MensajeErrorocFirmado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
            }
            // A null document gives back null.
            return doc?.ErroresDocumentos;
        }

        /// <summary>
        /// List version used by ListarDocumentosElectronicosRetencion. It checks the same messages
        /// and flags but without the not-authorized condition, so an authorized document can still
        /// show step errors. Entries are appended to each document's existing list.
        /// </summary>
        public void ObtenerErroresDocumentos(List<DocumentoRetencionModel> documentos)
        {
            foreach (var doc in documentos)
            {
                var nuevoError = new ErroresDocumentosRetenciones();
                if (!String.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado) && (doc.DocEnviar != null && doc.DocEnviar != true))
                {
                    nuevoError.TipoError = "Envio Correo";
                    nuevoError.Error = doc.MensajeErrorCorreoEnviado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocRecibido) && (doc.DocRecibido != null && doc.DocRecibido != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Recepción Documento";
                    nuevoError.Error = doc.MensajeErrorDocRecibido;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocAutorizado) && (doc.DocAutorizado != null && doc.DocAutorizado != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Autorización Documento";
                    nuevoError.Error = doc.MensajeErrorDocAutorizado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocRide) && (doc.DocRide != null && doc.DocRide != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error Ride";
                    nuevoError.Error = doc.MensajeErrorDocRide;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado) && (doc.DocXmlGenerado != null && doc.DocXmlGenerado != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error generación XML";
                    nuevoError.Error = doc.MensajeErrorDocXmlGenerado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
                if (!String.IsNullOrEmpty(doc.MensajeErrorocFirmado) && (doc.DocFirmado != null && doc.DocFirmado != true))
                {
                    nuevoError = new ErroresDocumentosRetenciones();
                    nuevoError.TipoError = "Error firma documento";
                    nuevoError.Error = doc.MensajeErrorocFirmado;
                    doc.ErroresDocumentos.Add(nuevoError);
                }
            }
        }

        /// <summary>
        /// Marks one header of the user's company as cancelled and stamps it; the row is not
        /// deleted. An unknown or foreign id gives null, the assignment throws, and the transaction
        /// rolls back.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentoElectronicos(long id)
        {
            // Not in a using block; each path ends in an explicit Commit or Rollback.
            var registrationTransaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var registro = _context.DocumentoCabeceraRetenciones.FirstOrDefault(x => x.IdDocumentoCabeceraRetencion == id && x.IdEmpresa == usuarioEmpresa.IdEmpresa);
                registro.DocAnulado = true;
                registro.FechaAnulacion = DateTime.Now;
                registro.UsuarioModificacion = this._currentUser.Identity.Name;
                registro.FechaModificacion = DateTime.Now;
                _context.SaveChanges();
                registrationTransaction.Commit();
                return new ModeloBaseRespuesta() { Exitoso = true };
            }
            catch (Exception ex)
            {
                registrationTransaction.Rollback();
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }

        /// <summary>
        /// Cancels every listed header that belongs to the user's company in one save, and ids that
        /// match nothing are skipped without notice. An empty array changes nothing and still
        /// commits.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            var registrationTransaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // Contains on the id array becomes a set test in the query, and the company filter
                // keeps out ids of other companies.
                foreach (var registro in _context.DocumentoCabeceraRetenciones.Where(x=> ids.Contains(x.IdDocumentoCabeceraRetencion) && x.IdEmpresa == usuarioEmpresa.IdEmpresa).ToList())
                {
                    registro.DocAnulado = true;
                    registro.FechaAnulacion = DateTime.Now;
                    registro.UsuarioModificacion = this._currentUser.Identity.Name;
                    registro.FechaModificacion = DateTime.Now;
                }
              
                _context.SaveChanges();
                registrationTransaction.Commit();
                // Unlike the single version, Exitoso is not set here, so the success value is the
                // response type's default.
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                // Rolls back first, then logs; the caller gets only a generic message.
                registrationTransaction.Rollback();
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }
    }
}
