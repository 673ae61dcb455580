/*
 * Reads, edits and soft-deletes per-company records that pair a document type with up to ten extra
 * field names, always acting for the user of the current HTTP request. The constructor captures a
 * logger, a new data context and the request's user. Each data method then resolves the user id,
 * takes the user's first active company link, loads that active company, and filters records to
 * that company's active rows. Edits and deletes change tracked entities and call SaveChanges on
 * the shared context. Most methods catch any exception, log its message and return null or a
 * failure response, while the two id getters return 0 without logging.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.General;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Jalvotec.Logic.InformacionAdicional
{
    public class InformacionAdicionalClient
    {
        private Logger _logger;
        /// <summary>
        /// One context per client instance, reused by every method, so entities loaded by one call
        /// stay tracked and any pending changes are written by the next SaveChanges.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Read from HttpContext.Current when the client is constructed, so construction must
        /// happen inside an HTTP request, where HttpContext.Current is not null.
        /// </summary>
        private IPrincipal _currentUser;
        public InformacionAdicionalClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
        }

        public ListarCamposAdicionalesViewModel ListarCamposInformacionAdicional()
        {
            try
            {
                ListarCamposAdicionalesViewModel modelo = new ListarCamposAdicionalesViewModel();
                // GetUserId<long> converts the identity's user id claim to a long; the company
                // lookups below depend on it.
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // Without an OrderBy, a user with several active company links gets whichever row
                // the database returns first, and every later filter uses that company.
                UsuariosxEmpresa UsuarioXEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.IdEmpresa).FirstOrDefault();

                // Only active rows of the resolved company are returned; a company with no such
                // rows yields an empty list.
                List<CamposInformacionAdicional> lista = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa).ToList();

                if (lista != null)
                {
                    // The projection runs in memory after ToList, reading the TipoDocumento
                    // navigation property of each entity to fill the document type name; for
                    // example, three active records become three view-model items.
                    modelo.lista = lista.Select(
                        c => new ItemCamposAdicionalesViewModel()
                        {
                            IdCamposInformacionAdicional = c.IdCamposInformacionAdicional,
                            IdEmpresa = c.IdEmpresa,
                            IdTipoDocumento = c.IdTipoDocumento,
                            NombreTipoDocumento = c.TipoDocumento.Nombre,
                            NombreInformacionAdicional_1 = c.NombreInformacionAdicional_1,
                            NombreInformacionAdicional_2 = c.NombreInformacionAdicional_2,
                            NombreInformacionAdicional_3 = c.NombreInformacionAdicional_3,
                            NombreInformacionAdicional_4 = c.NombreInformacionAdicional_4,
                            NombreInformacionAdicional_5 = c.NombreInformacionAdicional_5,
                            NombreInformacionAdicional_6 = c.NombreInformacionAdicional_6,
                            NombreInformacionAdicional_7 = c.NombreInformacionAdicional_7,
                            NombreInformacionAdicional_8 = c.NombreInformacionAdicional_8,
                            NombreInformacionAdicional_9 = c.NombreInformacionAdicional_9,
                            NombreInformacionAdicional_10 = c.NombreInformacionAdicional_10,
                        }).ToList();
                }

                return modelo;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and callers get null, which
                // differs from an empty model whose list has no items.
                _logger.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other methods, this finds the company whose own IdUsuario matches the user
        /// rather than going through UsuariosxEmpresas, so it can resolve to a different company
        /// than the one the data methods filter on.
        /// </summary>
        public long GetIdEmpresa()
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // When no active company matches, Empresa is null and this line throws; the catch
                // turns that into 0.
                return Empresa.IdEmpresa;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 when reading or converting the user id throws.
        /// </summary>
        public long GetIdUsuario()
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                return IdUsuario;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Loads one record for the edit form, accepting the id only if the row is active and
        /// belongs to the user's company.
        /// </summary>
        public ItemCamposAdicionalesViewModel EditarCamposInformacionAdicional(long IdCamposInformacionAdicional)
        {
            try
            {
                ItemCamposAdicionalesViewModel modelo = new ItemCamposAdicionalesViewModel();
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                UsuariosxEmpresa UsuarioXEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.IdEmpresa).FirstOrDefault();
                CamposInformacionAdicional obj = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdCamposInformacionAdicional == IdCamposInformacionAdicional && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();

                // When no record matches, the method still returns a model, holding default
                // values, so null is reserved for exceptions.
                if (obj != null)
                {
                    modelo.IdCamposInformacionAdicional = obj.IdCamposInformacionAdicional;
                    modelo.IdEmpresa = obj.IdEmpresa;
                    modelo.IdTipoDocumento = obj.IdTipoDocumento;
                    modelo.NombreTipoDocumento = obj.TipoDocumento.Nombre;
                    modelo.NombreInformacionAdicional_1 = obj.NombreInformacionAdicional_1;
                    modelo.NombreInformacionAdicional_2 = obj.NombreInformacionAdicional_2;
                    modelo.NombreInformacionAdicional_3 = obj.NombreInformacionAdicional_3;
                    modelo.NombreInformacionAdicional_4 = obj.NombreInformacionAdicional_4;
                    modelo.NombreInformacionAdicional_5 = obj.NombreInformacionAdicional_5;
                    modelo.NombreInformacionAdicional_6 = obj.NombreInformacionAdicional_6;
                    modelo.NombreInformacionAdicional_7 = obj.NombreInformacionAdicional_7;
                    modelo.NombreInformacionAdicional_8 = obj.NombreInformacionAdicional_8;
                    modelo.NombreInformacionAdicional_9 = obj.NombreInformacionAdicional_9;
                    modelo.NombreInformacionAdicional_10 = obj.NombreInformacionAdicional_10;
                }
                return modelo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return null;
            }
        }

        public ItemCamposAdicionalesViewModel GuardarEditarCamposInformacionAdicional(ItemCamposAdicionalesViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                UsuariosxEmpresa UsuarioXEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.IdEmpresa).FirstOrDefault();
                // The record is matched by the id carried in the submitted model, restricted to
                // the user's company, so an id from another company matches nothing and nothing is
                // saved.
                CamposInformacionAdicional obj = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdCamposInformacionAdicional == modelo.IdCamposInformacionAdicional && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();

                if (obj != null)
                {
                    // The document type is always overwritten, even when every name field below is
                    // blank.
                    obj.IdTipoDocumento = modelo.IdTipoDocumento;
                    // A null, empty or whitespace-only name leaves the stored value unchanged, so
                    // a name cannot be cleared through this method; other values are stored
                    // trimmed, e.g. "  Lote " becomes "Lote" while "   " is ignored.
                    if (modelo.NombreInformacionAdicional_1 != null && modelo.NombreInformacionAdicional_1.Trim() != "") { obj.NombreInformacionAdicional_1 = modelo.NombreInformacionAdicional_1.Trim();  }
                    if (modelo.NombreInformacionAdicional_2 != null && modelo.NombreInformacionAdicional_2.Trim() != "") { obj.NombreInformacionAdicional_2 = modelo.NombreInformacionAdicional_2.Trim(); }
                    if (modelo.NombreInformacionAdicional_3 != null && modelo.NombreInformacionAdicional_3.Trim() != "") { obj.NombreInformacionAdicional_3 = modelo.NombreInformacionAdicional_3.Trim(); }
                    if (modelo.NombreInformacionAdicional_4 != null && modelo.NombreInformacionAdicional_4.Trim() != "") { obj.NombreInformacionAdicional_4 = modelo.NombreInformacionAdicional_4.Trim(); }
                    if (modelo.NombreInformacionAdicional_5 != null && modelo.NombreInformacionAdicional_5.Trim() != "") { obj.NombreInformacionAdicional_5 = modelo.NombreInformacionAdicional_5.Trim(); }
                    if (modelo.NombreInformacionAdicional_6 != null && modelo.NombreInformacionAdicional_6.Trim() != "") { obj.NombreInformacionAdicional_6 = modelo.NombreInformacionAdicional_6.Trim(); }
                    if (modelo.NombreInformacionAdicional_7 != null && modelo.NombreInformacionAdicional_7.Trim() != "") { obj.NombreInformacionAdicional_7 = modelo.NombreInformacionAdicional_7.Trim(); }
                    if (modelo.NombreInformacionAdicional_8 != null && modelo.NombreInformacionAdicional_8.Trim() != "") { obj.NombreInformacionAdicional_8 = modelo.NombreInformacionAdicional_8.Trim(); }
                    if (modelo.NombreInformacionAdicional_9 != null && modelo.NombreInformacionAdicional_9.Trim() != "") { obj.NombreInformacionAdicional_9 = modelo.NombreInformacionAdicional_9.Trim(); }
                    if (modelo.NombreInformacionAdicional_10 != null && modelo.NombreInformacionAdicional_10.Trim() != "") { obj.NombreInformacionAdicional_10 = modelo.NombreInformacionAdicional_10.Trim(); }

                    obj.Activo = true;
                    // Audit fields take the fixed text "SYSTEM" and the server's local time, not
                    // the signed-in user.
                    obj.UsuarioModificacion = "SYSTEM";
                    obj.FechaModificacion = DateTime.Now;
                    _context.SaveChanges();
                }

                // Returns the submitted model as received, untrimmed, and also when no record
                // matched, so the return value alone does not show whether a save happened.
                return modelo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Soft delete: the row stays in the table, is marked inactive and stamped, and from then
        /// on is excluded by the Activo filters in the other methods.
        /// </summary>
        public ModeloBaseRespuesta EliminarInfoAdicional(long IdCamposInformacionAdicional)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                UsuariosxEmpresa UsuarioXEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.IdEmpresa).FirstOrDefault();
                // A null result here, from an unknown id, an inactive row or another company's
                // record, makes the next line throw, which the catch reports as a failed response.
                CamposInformacionAdicional obj = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdCamposInformacionAdicional == IdCamposInformacionAdicional && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();

                obj.Activo = false;
                obj.FechaEliminacion = DateTime.Now;
                obj.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();

                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                // The exception message is passed to the caller inside the response as well as
                // logged, and Exitoso is set to false explicitly.
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = ex.Message };
            }
        }
    }
}
