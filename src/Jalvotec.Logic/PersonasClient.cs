/*
 * Keeps the per-company list of Persona records: it lists them, creates them, edits them, reads
 * one back and soft-deletes them. Every lookup is scoped to the company tied to a user id. The web
 * methods take that user from the signed-in request principal, while the Api methods take it from
 * the request model or from a parameter. Each write opens a transaction on the shared context,
 * finds the company, finds or builds the Persona, then calls SaveChanges and commits. Failures are
 * caught and logged in every method except GetPersonas, and are returned as a response with
 * Exitoso false and the exception message, so callers read Exitoso and Mensaje instead of catching
 * exceptions.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Jalvotec.Models;
using Jalvotec.Logic.General;
using System.Data.Entity;

namespace Jalvotec.Logic
{
    /// <summary>
    /// The methods come in pairs. The plain ones return ModeloBaseRespuesta and resolve the user
    /// from the current request. The Api ones return RegistrarPersonaModel and need IdUsuario
    /// supplied by the caller, because there may be no signed-in principal.
    /// </summary>
    public class PersonasClient
    {
        private readonly Logger _logger;
        /// <summary>
        /// One Entity Framework context per client instance, shared by every method, so entities
        /// loaded by one call stay tracked for later calls on the same instance.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Captured once at construction, so the methods use whoever was signed in when the client
        /// was built.
        /// </summary>
        private IPrincipal _currentUser;
        /// <summary>
        /// Reads HttpContext.Current, which only has a value while a web request is being handled,
        /// so build this client inside a request.
        /// </summary>
        public PersonasClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
        }
        /// <summary>
        /// Returns the caller's active personas as view models, projected in the query itself so
        /// only the mapped columns are read.
        /// </summary>
        public List<RegistrarPersonaModel> GetPersonas(long idUsuario)
        {
            // Finds the company through Empresas.IdUsuario, the ownership column, unlike
            // CrearPersona, which goes through the UsuariosxEmpresas mapping.
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);

            // A persona must be active, belong to the company and carry the same IdUsuario.
            // Because the edit methods overwrite IdUsuario with the editor's id, an edited persona
            // moves to the editor's list. A missing identification description becomes an empty
            // string.
            var Personas = _context.Personas.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.IdUsuario == idUsuario).Select(c => new RegistrarPersonaModel
            {
                IdPersona = c.IdPersona,
                IdTipoTipoPersona = c.IdTipoTipoPersona,
                EsContribuyenteEspecial = c.EsContribuyenteEspecial,
                Ruc = c.Ruc,
                RazonSocial = c.RazonSocial,
                NombreComercial = c.NombreComercial,
                Direccion = c.Direccion,
                Telefono = c.Telefono,
                Extranjero = c.Extranjero,
                Correo = c.Correo,
                Correo2 = c.Correo2,
                IdUsuario = c.IdUsuario,
                IdEmpresa = c.IdEmpresa,
                NombreTipoIdentificacion = c.TipoIdentificacion.Descripcion != null ? c.TipoIdentificacion.Descripcion : "",
                IdTipoIdentificacion = c.IdTipoIdentificacion
            }).ToList();
            return Personas;
        }
        /// <summary>
        /// Creates a persona for the signed-in user's company unless an active persona there
        /// already has the same RUC.
        /// </summary>
        public ModeloBaseRespuesta CrearPersona(ItemPersonaViewModel modelo)
        {
            // The using declaration disposes the transaction when the method exits. Commit is
            // reached only after SaveChanges succeeds, so early returns and exceptions leave
            // nothing committed.
            using var con = _context.Database.BeginTransaction();
            try
            {
                var r = new ModeloBaseRespuesta();
                // Runs before any database work, so a request with no natural/juridical type never
                // touches the tables.
                if (modelo.IdTipoTipoPersona <= 0)
                {
                    r.Exitoso = false;
                    r.Mensaje = "Debe seleccionar Tipo de Persona Natural/Juridica";
                    return r;
                }

                // GetUserId<long> parses the identity's user-id claim into the long key used by
                // the tables.
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The company comes from the user's active row in UsuariosxEmpresas, so a user
                // linked to a company they do not own can still create personas for it.
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa);

                // Only active records count as duplicates, so a soft-deleted persona with the same
                // RUC does not block creating a new one.
                if (_context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Ruc == modelo.Ruc) == null)
                {


                    Persona persona = new Persona();
                    persona.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    persona.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    // Identificacion is always stored empty. The identifying number goes into both
                    // Ruc and NumIdentificacion.
                    persona.Identificacion = "";
                    persona.Ruc = modelo.Ruc;
                    persona.RazonSocial = modelo.RazonSocial;
                    persona.NombreComercial = modelo.NombreComercial;
                    // Cleans the address before storing it: '[', '^' and '*' become spaces and
                    // line breaks are removed outright. For example, "Calle\r\n*Norte" becomes
                    // "Calle Norte", while "Calle\nNorte" becomes "CalleNorte". These assignments
                    // also change the caller's model.
                    modelo.Direccion = modelo.Direccion.Replace('[', ' ');
                    modelo.Direccion = modelo.Direccion.Replace('^', ' ');
                    modelo.Direccion = modelo.Direccion.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                    modelo.Direccion = modelo.Direccion.Replace('*', ' ');
                    persona.Direccion = modelo.Direccion;
                    persona.Telefono = modelo.Telefono;
                    persona.Extranjero = modelo.Extranjero;
                    persona.Correo = modelo.Correo;
                    persona.Correo2 = modelo.Correo2;
                    persona.IdUsuario = IdUsuario;
                    persona.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    persona.IdRegimen = modelo.IdRegimen;
                    persona.NumIdentificacion = modelo.Ruc;
                    // Zero or null leaves the identification type unset instead of storing an
                    // invalid key.
                    if (modelo.IdTipoIdentificacion!= null && modelo.IdTipoIdentificacion > 0)
                    {
                        persona.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                    }
                    persona.EsCliente = modelo.EsCliente;
                    persona.EsProveedor = modelo.EsProveedor;
                    persona.IdEmpresa = Empresa.IdEmpresa;
                    persona.Activo = true;
                    persona.FechaCreacion = DateTime.Now;
                    persona.UsuarioCreacion = "SYSTEM";
                    _context.Personas.Add(persona);

                    // SaveChanges writes the insert inside the open transaction. Commit then makes
                    // it permanent.
                    _context.SaveChanges();
                    con.Commit();




                    // The success response is a fresh default object, so Mensaje is not set on
                    // success.
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    r.Exitoso = false;
                    r.Mensaje = "La persona ya se encuentra registrado";
                    return r;
                }

            }
            catch (Exception e)
            {
                // Unlike the other methods, this log entry includes the stack trace. The catch
                // returns without an explicit Rollback, relying on disposal of the transaction.
                _logger.Error("PersonaClient - CrearPersona" + e.Message + " ST: " + e.StackTrace);

                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Api variant of CrearPersona. The user comes from modelo.IdUsuario and the identification
        /// type is looked up instead of taken on trust.
        /// </summary>
        public RegistrarPersonaModel CrearPersonaApi(RegistrarPersonaModel modelo)
        {
            using var con = _context.Database.BeginTransaction();
            try
            {
                // Value on an empty nullable throws InvalidOperationException. Here that lands in
                // the catch and comes back as a failed response.
                var IdUsuario = modelo.IdUsuario.Value;
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa);

                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Ruc == modelo.Ruc);
                // Matched by id only, without the Activo filter that EditarPersona applies to its
                // type lookups.
                var TipoIdentificacion = _context.TipoIdentificacions.FirstOrDefault(c => c.IdTipoIdentificacion == modelo.IdTipoIdentificacion);
                
                // The duplicate rule is the same as in CrearPersona: an active persona in the same
                // company with the same RUC.
                if (persona == null)
                {
                    Persona personanew = new Persona();
                    personanew.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    personanew.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    personanew.Identificacion = "";
                    personanew.Ruc = modelo.Ruc;
                    personanew.RazonSocial = modelo.RazonSocial;
                    personanew.NombreComercial = modelo.NombreComercial;
                    // Same address cleanup as CrearPersona, for example "Av. 1^Sur" becomes "Av. 1
                    // Sur".
                    modelo.Direccion = modelo.Direccion.Replace('[', ' ');
                    modelo.Direccion = modelo.Direccion.Replace('^', ' ');
                    modelo.Direccion = modelo.Direccion.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                    modelo.Direccion = modelo.Direccion.Replace('*', ' ');
                    personanew.Direccion = modelo.Direccion;
                    personanew.Telefono = modelo.Telefono;
                    personanew.Extranjero = modelo.Extranjero;
                    personanew.Correo = modelo.Correo;
                    personanew.Correo2 = modelo.Correo2;
                    personanew.IdUsuario = IdUsuario;
                    personanew.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    personanew.IdRegimen = modelo.IdRegimen;
                    personanew.NumIdentificacion = modelo.Ruc;
                    personanew.IdEmpresa = Empresa.IdEmpresa;
                    // Stores the id read from the TipoIdentificacion row rather than copying the
                    // model's number.
                    personanew.IdTipoIdentificacion = TipoIdentificacion.IdTipoIdentificacion;
                    personanew.Activo = true;
                    personanew.FechaCreacion = DateTime.Now;
                    personanew.UsuarioCreacion = "SYSTEM";
                    _context.Personas.Add(personanew);

                    _context.SaveChanges();
                    con.Commit();
                    // The success result carries only a message. Callers comparing it with the
                    // duplicate branch can tell them apart by Mensaje.
                    return new RegistrarPersonaModel() {
                        Mensaje = "Registro exitoso"
                    };
                }
                else
                {
                    // The duplicate message echoes the RUC from the request, so the caller can see
                    // which number clashed.
                    return new RegistrarPersonaModel()
                    {
                        Exitoso = false,
                        Mensaje = "Registro no exitoso, RUC: "+ modelo.Ruc +" ya se encuentra registrado en el sistema."
                    };
                }

            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                // Rolls back explicitly before returning the error, so nothing from this call
                // stays pending in the transaction.
                con.Rollback();

                return new RegistrarPersonaModel()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Validates an edit from the signed-in user and overwrites the matching active persona of
        /// that user's company.
        /// </summary>
        public ModeloBaseRespuesta EditarPersona(ItemPersonaViewModel modelo)
        {
            using var con = _context.Database.BeginTransaction();
            try
            {
                ModeloBaseRespuesta r = new ModeloBaseRespuesta();
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var UsuarioXEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.IdEmpresa);

                // Validations run in a fixed order and return at the first failure: type selected,
                // length for Cedula, length for RUC, non-empty number, name and address, then
                // persona type.
                if (modelo.IdTipoIdentificacion == null || modelo.IdTipoIdentificacion <= 0)
                {
                    r.Mensaje = "Error. Debe seleccionar Tipo de idientificación";
                    r.Exitoso = false;
                    return r;
                }

                // Identification types are found by their exact Descripcion text, so renaming
                // those rows changes which length rule applies.
                var Ruc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                var Cedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                var FinalConsumidor = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");


                // Length is measured after trimming. A Cedula " 0912345678 " passes as 10
                // characters, while a RUC type needs 13, so a 10-digit number under RUC is
                // rejected.
                if (modelo.IdTipoIdentificacion == Cedula.IdTipoIdentificacion && modelo.Ruc.Trim().Length != 10)
                {
                    r.Mensaje = "Error. La identificación debe ser de 10 carácteres.";
                    r.Exitoso = false;
                    return r;
                }

                if (modelo.IdTipoIdentificacion == Ruc.IdTipoIdentificacion && modelo.Ruc.Trim().Length != 13)
                {
                    r.Mensaje = "Error. La identificación debe ser de 13 carácteres.";
                    r.Exitoso = false;
                    return r;
                }

                // The length checks use Length directly, so a null Ruc, RazonSocial or Direccion
                // throws and is reported through the catch.
                if (modelo.Ruc.Length <= 0)
                {
                    r.Mensaje = "Error. Debe ingresar el numero de identificación";
                    r.Exitoso = false;
                    return r;
                }

                if (modelo.RazonSocial.Length <= 0)
                {
                    r.Mensaje = "Error. Debe ingresar el numero de identificación";
                    r.Exitoso = false;
                    return r;
                }

                if (modelo.Direccion.Length <= 0)
                {
                    r.Mensaje = "Error. Debe ingresar la dirección.";
                    r.Exitoso = false;
                    return r;
                }

                if(modelo.IdTipoTipoPersona<= 0)
                {
                    r.Mensaje = "Error. Debe seleccionar Tipo de idientificación";
                    r.Exitoso = false;
                    return r;
                }

                // Matching on both IdPersona and the company keeps a user from editing a persona
                // of another company by id.
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona && c.IdEmpresa == Empresa.IdEmpresa);


                if (modelo.IdTipoTipoPersona > 0)
                {
                    Persona.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                }

                // Regimen and identification type change only when the model holds a positive id.
                // Every other field below is overwritten, including with nulls.
                if (modelo.IdRegimen != null && modelo.IdRegimen > 0)
                {
                    Persona.IdRegimen = modelo.IdRegimen;
                }

                Persona.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                Persona.Identificacion = "";
                // Ruc gets the trimmed value while NumIdentificacion keeps the number exactly as
                // sent.
                Persona.Ruc = modelo.Ruc.Trim();
                Persona.RazonSocial = modelo.RazonSocial;
                Persona.NombreComercial = modelo.NombreComercial;
                // The address is stored as received here, without the character cleanup used when
                // creating.
                Persona.Direccion = modelo.Direccion;
                Persona.Telefono = modelo.Telefono;
                Persona.Extranjero = modelo.Extranjero;
                Persona.Correo = modelo.Correo;
                Persona.Correo2 = modelo.Correo2;
                // Reassigns ownership to the editor, which controls which user's GetPersonas list
                // includes this persona.
                Persona.IdUsuario = IdUsuario;
                Persona.EsAgenteRetencion = modelo.EsAgenteRetencion;
                Persona.NumIdentificacion = modelo.Ruc;
                if (modelo.IdTipoIdentificacion != null && modelo.IdTipoIdentificacion> 0)
                {
                    Persona.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                }
                Persona.EsCliente = modelo.EsCliente;
                Persona.EsProveedor = modelo.EsProveedor;
                Persona.IdEmpresa = Empresa.IdEmpresa;
                Persona.Activo = true;
                Persona.FechaModificacion = DateTime.Now;
                Persona.UsuarioModificacion = "SYSTEM";


                _context.SaveChanges();
                con.Commit();

                // This is the one success path in the file that sets Exitoso to true explicitly.
                r.Exitoso = true;
                return r;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                con.Rollback();

                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Api variant of editing. It runs no field validation and returns a "not found" response
        /// instead of failing when no persona matches.
        /// </summary>
        public RegistrarPersonaModel EditarPersonaApi(RegistrarPersonaModel modelo)
        {
            using var con = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = modelo.IdUsuario.Value;
                // Here the company is found by owner (Empresas.IdUsuario), not through
                // UsuariosxEmpresas as EditarPersona does.
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona && c.IdEmpresa == Empresa.IdEmpresa);

               
                if (Persona != null)
                {

                    if (modelo.IdTipoTipoPersona > 0)
                    {
                        Persona.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    }

                    if (modelo.IdRegimen != null && modelo.IdRegimen > 0)
                    {
                        Persona.IdRegimen = modelo.IdRegimen;
                    }

                    if (modelo.IdTipoIdentificacion != null && modelo.IdTipoIdentificacion > 0)
                    {
                        Persona.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                    }

                    // As in EditarPersona, these assignments overwrite the stored values even when
                    // the model leaves a field null or empty.
                    Persona.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    Persona.Identificacion = "";
                    Persona.Ruc = modelo.Ruc;
                    Persona.RazonSocial = modelo.RazonSocial;
                    Persona.NombreComercial = modelo.NombreComercial;
                    Persona.Direccion = modelo.Direccion;
                    Persona.Telefono = modelo.Telefono;
                    Persona.Extranjero = modelo.Extranjero;
                    Persona.Correo = modelo.Correo;
                    Persona.Correo2 = modelo.Correo2;
                    Persona.IdUsuario = IdUsuario;
                    Persona.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    Persona.NumIdentificacion = modelo.Ruc;
                    Persona.IdEmpresa = Empresa.IdEmpresa;
                    Persona.Activo = true;
                    Persona.FechaModificacion = DateTime.Now;
                    Persona.UsuarioModificacion = "SYSTEM";


                    _context.SaveChanges();
                    con.Commit();
                    // Success returns an empty model, and the not-found branch below is
                    // distinguished by Exitoso false and its message.
                    return new RegistrarPersonaModel();
                }
                else
                {
                    return new RegistrarPersonaModel()
                    {
                        Exitoso = false,
                        Mensaje = "Error al editar persona, no se encontro registro."
                    };
                }


            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                con.Rollback();

                return new RegistrarPersonaModel()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Fills the incoming model with the stored persona's data and returns that same object, or
        /// a new failure model when nothing matches.
        /// </summary>
        public RegistrarPersonaModel GetDatosPersonaApi(RegistrarPersonaModel modelo)
        {
            // The transaction is opened but only reads happen, so it is never committed and
            // disposal ends it.
            using var con = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = modelo.IdUsuario.Value;
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona && c.IdEmpresa == Empresa.IdEmpresa);

                if (Persona != null)
                {
                    // Copies the persona's fields into the caller's model, so any IdUsuario or
                    // IdPersona the caller sent stays in the response.
                    modelo.IdTipoTipoPersona = Persona.IdTipoTipoPersona;
                    modelo.IdRegimen = Persona.IdRegimen;
                    modelo.EsContribuyenteEspecial = Persona.EsContribuyenteEspecial;
                    modelo.Ruc = Persona.Ruc;
                    modelo.RazonSocial = Persona.RazonSocial;
                    modelo.NombreComercial = Persona.NombreComercial;
                    modelo.Direccion = Persona.Direccion;
                    modelo.Telefono = Persona.Telefono;
                    modelo.Extranjero = Persona.Extranjero;
                    modelo.Correo = Persona.Correo;
                    modelo.Correo2 = Persona.Correo2;
                    modelo.EsAgenteRetencion = Persona.EsAgenteRetencion;
                    modelo.IdEmpresa = Persona.IdEmpresa;
                    modelo.Exitoso = true;
                    modelo.IdTipoIdentificacion = Persona.IdTipoIdentificacion;
                    // Reads the description through the TipoIdentificacion navigation property. A
                    // missing type gives an empty string.
                    modelo.NombreTipoIdentificacion = Persona?.TipoIdentificacion?.Descripcion ?? "";

                    
                    return modelo;
                }
                else
                {
                    return new RegistrarPersonaModel()
                    {
                        Exitoso = false,
                        Mensaje = "No existe registro en el sistema."
                    };
                }


            }
            catch (Exception e)
            {
                _logger.Error(e.Message);

                return new RegistrarPersonaModel()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Soft-deletes a persona of the signed-in user's own company (matched by
        /// Empresas.IdUsuario) by marking it inactive and stamping the deletion time.
        /// </summary>
        public ModeloBaseRespuesta EliminarPersona(long IdPersona)
        {
            var con = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // Only an active persona is found, so deleting the same id twice fails on the
                // second call and the error is returned from the catch.
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == IdPersona && c.IdEmpresa == Empresa.IdEmpresa);

                // The row stays in the table. Every query in this client filters on Activo, so it
                // disappears from listings and from the duplicate check.
                Persona.Activo = false;
                Persona.FechaEliminacion = DateTime.Now;
                Persona.UsuarioEliminacion = "SYSTEM";


                _context.SaveChanges();
                con.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                con.Rollback();

                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Api variant of EliminarPersona, with the user id passed in as a parameter.
        /// </summary>
        public RegistrarPersonaModel EliminarPersonaApi(long IdPersona, long idUsuario)
        {
            var con = _context.Database.BeginTransaction();
            try
            {
                // The owner lookup uses the idUsuario parameter, so the caller decides whose
                // company is searched.
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == IdPersona && c.IdEmpresa == Empresa.IdEmpresa);

                // Same soft delete as EliminarPersona: Activo false plus the deletion timestamp
                // and user.
                Persona.Activo = false;
                Persona.FechaEliminacion = DateTime.Now;
                Persona.UsuarioEliminacion = "SYSTEM";


                _context.SaveChanges();
                con.Commit();
                return new RegistrarPersonaModel();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                con.Rollback();

                return new RegistrarPersonaModel()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }
        /// <summary>
        /// Returns the signed-in user's numeric id inside a response object, and if reading the
        /// identity throws, returns the error message instead.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario()
        {
            try
            {
                var r = new ModeloBaseRespuesta();
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                r.IdUsuario = IdUsuario;
                return r;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }
        }

    }





}
