/*
 * Manages a company's carriers (Transportista rows) and a few Persona operations through one
 * Entity Framework context, limiting each carrier or person query to the active company found for
 * a user id. The carrier methods take that id from the signed-in HTTP principal, while the methods
 * ending in Api take it from the model or the arguments. Writes happen inside a database
 * transaction that is committed only after SaveChanges returns, and deletions are soft: Activo
 * becomes false and the deletion date and user are stamped. Except in GetPersonas, exceptions are
 * logged and returned as a response with Exitoso false and the exception message instead of being
 * rethrown.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Jalvotec.Logic
{
    public class TranspostistaClient
    {

        private Logger _logger;
        /// <summary>
        /// One context per instance, shared by every method, so all reads, writes and transactions
        /// of one instance go through the same change tracker and connection.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Captured once at construction, so later calls act for whoever was signed in when the
        /// object was created.
        /// </summary>
        private IPrincipal _currentUser;

        /// <summary>
        /// Must run during an HTTP request: HttpContext.Current is null outside one, and reading
        /// User from it would throw before the object exists.
        /// </summary>
        public TranspostistaClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
        }

        /// <summary>
        /// Returns the active carriers of the active company owned by the given user id, projected
        /// to the list model inside the database query. The id comes from the caller, not from the
        /// signed-in principal, and there is no catch here, so any exception reaches the caller.
        /// </summary>
        public List<RegistrarTransportistaModel> GetPersonas(long IdUsuario)
        {
            var Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            return _context.Transportistas.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa).Select(c => new RegistrarTransportistaModel
            {
                IdTransportista = c.IdTransportista,
                RazonSocial = c.RazonSocial,
                Identificacion = c.Identificacion,
                Correo = c.Correo,
                Matricula = c.Matricula,
                Telefono = c.Telefono,
            }).ToList();
        }

        public ModeloBaseRespuesta CrearTransportista(ItemTransportistaViewModel modelo)
        {
            // The using declaration disposes the transaction when the method exits, including the
            // duplicate return and the catch path where Commit is never reached; there is no
            // explicit Rollback in this method.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The company is resolved through the user-company link table, while the edit and
                // delete methods use Empresas.IdUsuario. If no active link exists, reading
                // UsuarioxEmpresa.IdEmpresa throws and the catch returns a failure.
                UsuariosxEmpresa UsuarioxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa).FirstOrDefault();
                // Duplicate check by identification among the company's active carriers only. For
                // example, a carrier with identification X that was soft-deleted has Activo false,
                // so creating X again inserts a new row.
                var transportista = _context.Transportistas.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Identificacion == modelo.Identificacion).FirstOrDefault();
                if (transportista == null)
                {
                    Transportista item = new Transportista();
                    item.RazonSocial = modelo.RazonSocial;
                    item.Identificacion = modelo.Identificacion;
                    item.Correo = modelo.Correo;
                    item.Matricula = modelo.Matricula;
                    item.Telefono = modelo.Telefono;
                    item.IdEmpresa = Empresa.IdEmpresa;
                    // Only positive type ids are stored; 0 leaves the new entity's default.
                    if (modelo.IdTipoIdentificacion > 0)
                    {
                        item.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                    }
                    item.Activo = true;
                    item.FechaCreacion = DateTime.Now;
                    item.UsuarioCreacion = "SYSTEM";
                    _context.Transportistas.Add(item);
                    _context.SaveChanges();
                    // Commit follows SaveChanges, so a failed save skips it and the disposed
                    // transaction is never committed.
                    transaction.Commit();
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    // Nothing is written on this path.
                    return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "El Transportista ya se encuentra registrado" };
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = ex.Message };
            }
        }

        public ModeloBaseRespuesta EditarTransportista(ItemTransportistaViewModel modelo)
        {
            // Not wrapped in using; the catch calls Rollback explicitly.
            var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // The lookup requires the carrier to be active and to belong to the caller's
                // company. If no row matches, item is null, the next assignment throws, and the
                // catch rolls back and returns the exception message.
                Transportista item = _context.Transportistas.Where(c => c.Activo && c.IdTransportista == modelo.IdTransportista && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                item.RazonSocial = modelo.RazonSocial;
                // Unlike creation, the new identification is not checked against the company's
                // other carriers.
                item.Identificacion = modelo.Identificacion;
                item.Correo = modelo.Correo;
                item.Matricula = modelo.Matricula;
                item.Telefono = modelo.Telefono;
                // A 0 keeps the stored type, so a form that omits the type does not clear it.
                if (modelo.IdTipoIdentificacion > 0)
                {
                    item.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                }
                item.Activo = true;
                item.FechaModificacion = DateTime.Now;
                item.UsuarioModificacion = "SYSTEM";
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                transaction.Rollback();
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = ex.Message };
            }
        }

        /// <summary>
        /// The user id comes from the model; if IdUsuario is null, .Value throws
        /// InvalidOperationException, which the catch turns into a failure response.
        /// </summary>
        public RegistrarPersonaModel EditarPersonaApi(RegistrarPersonaModel modelo)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = modelo.IdUsuario.Value;
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var item = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                if (item != null)
                {
                    // Type and regime are overwritten only with positive ids, so 0 keeps the
                    // stored values.
                    if (modelo.IdTipoTipoPersona > 0)
                    {
                        item.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    }
                    if (modelo.IdRegimen > 0)
                    {
                        item.IdRegimen = modelo.IdRegimen;
                    }
                    item.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    // Identificacion is cleared, and the Ruc value is written both to Ruc and to
                    // NumIdentificacion below.
                    item.Identificacion = "";
                    item.Ruc = modelo.Ruc;
                    item.RazonSocial = modelo.RazonSocial;
                    item.NombreComercial = modelo.NombreComercial;
                    item.Direccion = modelo.Direccion;
                    item.Telefono = modelo.Telefono;
                    item.Extranjero = modelo.Extranjero;
                    item.Correo = modelo.Correo;
                    item.Correo2 = modelo.Correo2;
                    // Ownership is rewritten to the model's user and that user's company on every
                    // edit.
                    item.IdUsuario = IdUsuario;
                    item.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    item.NumIdentificacion = modelo.Ruc;
                    item.IdEmpresa = Empresa.IdEmpresa;

                    item.Activo = true;
                    item.FechaModificacion = DateTime.Now;
                    item.UsuarioModificacion = "SYSTEM";
                    _context.SaveChanges();
                    transaction.Commit();
                    return new RegistrarPersonaModel();
                }
                else
                {
                    // A missing or inactive person, or one from another company, returns this
                    // message without writing anything.
                    return new RegistrarPersonaModel { Exitoso = false, Mensaje = "Error al editar persona, no se encontro registro." };

                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                transaction.Rollback();
                return new RegistrarPersonaModel { Exitoso = false, Mensaje = ex.Message };
            }
        }

        /// <summary>
        /// Only reads, yet it opens a transaction that is never committed and is disposed at exit.
        /// On success it fills the incoming model in place and returns that same instance, so
        /// fields not copied here, such as Mensaje, keep whatever the caller sent.
        /// </summary>
        public RegistrarPersonaModel GetDatosPersonaApi(RegistrarPersonaModel modelo)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = modelo.IdUsuario.Value;
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var item = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                if (item != null)
                {
                    modelo.IdTipoTipoPersona = item.IdTipoTipoPersona;
                    modelo.IdRegimen = item.IdRegimen;
                    modelo.EsContribuyenteEspecial = item.EsContribuyenteEspecial;
                    modelo.Ruc = item.Ruc;
                    modelo.RazonSocial = item.RazonSocial;
                    modelo.NombreComercial = item.NombreComercial;
                    modelo.Direccion = item.Direccion;
                    modelo.Telefono = item.Telefono;
                    modelo.Extranjero = item.Extranjero;
                    modelo.Correo = item.Correo;
                    modelo.Correo2 = item.Correo2;
                    modelo.EsAgenteRetencion = item.EsAgenteRetencion;
                    modelo.IdEmpresa = item.IdEmpresa;
                    modelo.Exitoso = true;
                    return modelo;
                }
                else
                {
                    return new RegistrarPersonaModel { Exitoso = false, Mensaje = "No existe registro en el sistema." };

                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new RegistrarPersonaModel { Exitoso = false, Mensaje = ex.Message };
            }
        }

        /// <summary>
        /// Soft delete: the row stays in the table with Activo false, which hides it from every
        /// query here because each one filters on Activo.
        /// </summary>
        public ModeloBaseRespuesta EliminarTransportista(long IdTransportista)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Transportista item = _context.Transportistas.Where(c => c.Activo && c.IdTransportista == IdTransportista && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                // If the carrier is not active or is not in the caller's company, item is null and
                // this assignment throws into the rolling-back catch.
                item.Activo = false;
                item.FechaEliminacion = DateTime.Now;
                item.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                transaction.Rollback();
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = ex.Message };
            }
        }

        /// <summary>
        /// Both ids come from the arguments rather than the principal, so the caller decides whose
        /// company limits the deletion.
        /// </summary>
        public RegistrarPersonaModel EliminarPersonaApi(long IdPersona, long idUsuario)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == idUsuario).FirstOrDefault();

                // A missing, inactive or other-company person leaves item null; the assignment
                // then throws and the catch rolls back.
                Persona item = _context.Personas.Where(c => c.Activo && c.IdPersona == IdPersona && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();
                item.Activo = false;
                item.FechaEliminacion = DateTime.Now;
                item.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();
                transaction.Commit();
                return new RegistrarPersonaModel();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                transaction.Rollback();
                return new RegistrarPersonaModel { Exitoso = false, Mensaje = ex.Message };
            }
        }

        /// <summary>
        /// Reports only the signed-in user's numeric id and queries no data. GetUserId&lt;long&gt;
        /// converts the identity's user id string, so a non-numeric id throws and comes back as a
        /// failure.
        /// </summary>
        public ModeloBaseRespuesta ConsultaTransportista()
        {
            try
            {
                var resultado = new ModeloBaseRespuesta();
                long iduser = _currentUser.Identity.GetUserId<long>();
                resultado.IdUsuario = iduser;

                return resultado;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta { Mensaje = ex.Message, Exitoso = false };
            }
        }


        
    }
}
