/*
 * Reads and writes a company's profile, its plan subscription, its establishments and its points
 * of sale for an ASP.NET request, using one Entity Framework context and the identity of the
 * signed-in user. Methods that work on the caller's own data first find a company in one of two
 * ways: through the user's first active UsuariosxEmpresas link, or through the Empresa row whose
 * IdUsuario is the user. They then read or change rows scoped to that company. Setup methods such
 * as CreaUsuarioEmpresa add the company, its user link and its default document types in separate
 * SaveChanges calls, with no transaction around them. Deletions here set Activo to false instead
 * of removing rows. Most write methods catch every exception, log its message and return a failed
 * ModeloBaseRespuesta or null instead of throwing.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ApoloData;
using Base.Infraestructure.Data.Security.ViewModels;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Jalvotec.Models.General.ConfiguracionUsuarioViewModels;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Jalvotec.Logic.Usuarios
{
    /// <summary>
    /// Each instance holds one context and one captured principal, so an instance belongs to a
    /// single request. The two ways of finding the caller's company both exist in this class. The
    /// UsuariosxEmpresas link is used by CargarDatosEmpresa, EditarMiEmpresa, the two list methods
    /// and RetornarEmprsa; Empresa.IdUsuario ownership is used by most other methods. A user who is
    /// linked to a company but does not own it passes the first lookup and gets null from the
    /// second.
    /// </summary>
    public class ConfiguracionesUsuariosClient
    {
        /// <summary>
        /// Error logger. The catch blocks write exception messages here, and only
        /// CargarDatosClientes also adds the stack trace.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// A second NLog logger, obtained under a different name from _logger.
        /// </summary>
        private Logger _log;
        /// <summary>
        /// A single EF context shared by every method of the instance. Entities loaded by one call
        /// stay tracked, so any later SaveChanges on the same instance also writes changes still
        /// pending from earlier calls. This includes the SaveChanges inside GuardarRutaImagenEs.
        /// </summary>
        private Context _context;
        /// <summary>
        /// Principal of the current request, captured once. User-scoped methods read the numeric
        /// user id from it with GetUserId&lt;long&gt;.
        /// </summary>
        private IPrincipal _currentUser;

        public ConfiguracionesUsuariosClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _log = LogManager.GetLogger("DebugLogger");
            _context = new Context();
            // HttpContext.Current is set only on a thread that is serving an ASP.NET request.
            // Outside one it is null and reading User throws, so the class cannot be built in
            // background work or tests without a request context.
            _currentUser = HttpContext.Current.User;
            
         }
        public long GetIdUsuario()
        {
           
            // GetUserId<long> reads the identity's user-id claim and converts that string to long.
            // A claim that is not numeric cannot be converted and throws.
            return  _currentUser.Identity.GetUserId<long>();
        }
        /// <summary>
        /// Builds a company list from the active companies. The list can be narrowed to a
        /// creation-date window and to one company id, is projected to PerfilUsuarioViewModel and
        /// is sorted newest first. Returns null if anything throws, so callers must handle null as
        /// well as an empty Empresas list.
        /// </summary>
        public ListarUsuarioEmpresaViewModel CargarDatosClientes(DateTime? FechaDesde, DateTime? FechaHasta, long? IdEmpresa = null)
        {
            var listaPerfilUsuarioViewModel = new ListarUsuarioEmpresaViewModel();
            try
            {
                List<Empresa> listaDatosUsuarios = new List<Empresa>();
                var empresa = _context.Empresas.Where(c => c.Activo).FirstOrDefault();
                // The query stays IQueryable at this point, so the date filter below becomes part
                // of the same SQL statement and only ToList runs it.
                var listaDatosUsuariosEmpresa = _context.Empresas.Where(c => c.Activo);
                // The date window applies only when both bounds are given; a single bound on its
                // own is ignored.
                if (FechaDesde != null && FechaHasta != null)
                {
                    // TruncateTime drops the time of FechaCreacion on the server, so a row created
                    // at any hour of FechaHasta's day passes when FechaHasta is midnight of that
                    // day. The bounds themselves are not truncated. A FechaDesde that carries a
                    // time of day, such as noon, excludes every row created on that same day,
                    // because their truncated date is midnight and comes before noon.
                    listaDatosUsuariosEmpresa = listaDatosUsuariosEmpresa.Where(C => DbFunctions.TruncateTime(C.FechaCreacion) >= FechaDesde && DbFunctions.TruncateTime(C.FechaCreacion) <= FechaHasta);

                }

                else { listaDatosUsuarios = listaDatosUsuariosEmpresa.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList(); }

                // Zero or a negative id is treated like null and every active company in the
                // window is returned. Example: IdEmpresa = 0 lists them all, while IdEmpresa = 7
                // lists at most the one company with that key.
                if (IdEmpresa == null || IdEmpresa <= 0)
                {

                    listaDatosUsuarios = listaDatosUsuariosEmpresa.Where(c => c.Activo).ToList();
                }
                else
                {

                    listaDatosUsuarios = listaDatosUsuariosEmpresa.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList();
                }



                if (listaDatosUsuarios != null)
                {

                    // The projection runs in memory on the loaded list. FechaCreacion.Value throws
                    // for a company with no creation date, which sends the whole call to the catch
                    // and returns null. The lifted comparison for EsContribuyenteRimpe is false
                    // for a null type id, so a missing type reads as false.
                    listaPerfilUsuarioViewModel.Empresas = listaDatosUsuarios.Select(c => new PerfilUsuarioViewModel()
                    {
                        IdUsuario = c.IdUsuario,
                        Ruc = c?.Ruc ?? "",
                        RazonSocial = c?.RazonSocial ?? "",
                        NombreComercial = c?.NombreComercial ?? "",
                        NumeroEstablecimientos = c.leyendaestablecimientos,
                        NumeroPuntoEmision = c.leyendapuntoemision,
                        ObligadollevarContabilidad = c?.ObligadoLlevarContabilidad ?? false,
                        EsContribuyenteEspecial = c?.EsContribuyenteEspecial ?? false,
                        NumerodeResolucion = c?.NumeroResolucion ?? "",
                        EsContribuyenteRimpe = c?.IdTipoContribuyenteRimpe > 0,
                        AgenteRetencíon = c?.EsAgenteRetencion ?? false,
                        Ciudad = c?.Ciudad ?? "",
                        Movil = c?.Movil ?? "",
                        Telefono = c?.Telefono ?? "",
                        Correo = c?.Correo ?? "",
                        DireccionDomiciaria = c?.Direccion ?? "",

                        IdActividadEconomica = c?.IdActividadEconomica,
                        IdTipoContribuyenteRimpe = c?.IdTipoContribuyenteRimpe,
                        IdTipoExportador = c?.IdTipoExportador,
                        LogoEmpresa = "",
                        FechaCreacion = c.FechaCreacion.Value,
                        IdEmpresa = c.IdEmpresa,

                    }).OrderByDescending(x => x.FechaCreacion).ToList();
                }


                return listaPerfilUsuarioViewModel;
            }

            catch (Exception ex)
            {
                _logger.Error("Usuario, listarUsuarioEmpresa " + ex.Message + " " + ex.StackTrace);
                return null;
            }
        }



        /// <summary>
        /// Loads the profile of the company the signed-in user is linked to: the first active
        /// UsuariosxEmpresas row whose company is also active, then that Empresa. If the user has
        /// no such link, the second query is built from a null row, throws, and the method returns
        /// null. An empty model comes back only when the second lookup finds nothing.
        /// </summary>
        public PerfilUsuarioViewModel CargarDatosEmpresa()
        {
            var modeloActualizarUsuarioEmpresa = new PerfilUsuarioViewModel();
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var QueryUsuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.Empresa.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == QueryUsuarioEmpresa.IdEmpresa).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    // IdUsuario is first set from the company owner and overwritten further down
                    // with the caller's id, so the returned IdUsuario is the signed-in user.
                    modeloActualizarUsuarioEmpresa.IdUsuario = empresaUsuario.IdUsuario;
                    modeloActualizarUsuarioEmpresa.Ruc = empresaUsuario?.Ruc ?? "";
                    modeloActualizarUsuarioEmpresa.RazonSocial = empresaUsuario?.RazonSocial ?? "";
                    modeloActualizarUsuarioEmpresa.NombreComercial = empresaUsuario?.NombreComercial ?? "";
                    modeloActualizarUsuarioEmpresa.NumeroEstablecimientos = empresaUsuario.leyendaestablecimientos;
                    modeloActualizarUsuarioEmpresa.NumeroPuntoEmision = empresaUsuario.leyendapuntoemision;
                    modeloActualizarUsuarioEmpresa.ObligadollevarContabilidad = empresaUsuario?.ObligadoLlevarContabilidad ?? false;
                    modeloActualizarUsuarioEmpresa.EsContribuyenteEspecial = empresaUsuario?.EsContribuyenteEspecial ?? false;
                    modeloActualizarUsuarioEmpresa.NumerodeResolucion = empresaUsuario?.NumeroResolucion ?? "";
                    modeloActualizarUsuarioEmpresa.ImpresionPos = empresaUsuario.ImpresionPos ?? false;
                    // A null IdTipoContribuyenteRimpe makes the lifted > 0 comparison false, so
                    // null and 0 both give false and any positive type id gives true.
                    if (empresaUsuario.IdTipoContribuyenteRimpe > 0 && empresaUsuario.IdTipoContribuyenteRimpe != null)
                    {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = true;

                    }
                    else {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = false;
                    }
                    // Only regime 1 sets EsContribuyenteGeneral. Any other regime, or null, leaves
                    // the flag at the new model's initial value. EditarMiEmpresa writes this same
                    // code 1 when EsContribuyenteGeneral is posted, so the value survives a
                    // load-and-save cycle.
                    if (empresaUsuario.IdRegimen != null && empresaUsuario.IdRegimen == 1) {
                    
                        modeloActualizarUsuarioEmpresa.EsContribuyenteGeneral = true;
                    }

            
                    modeloActualizarUsuarioEmpresa.AgenteRetencíon = empresaUsuario?.EsAgenteRetencion ?? false;
                    modeloActualizarUsuarioEmpresa.Ciudad = empresaUsuario?.Ciudad ?? "";
                    modeloActualizarUsuarioEmpresa.Movil = empresaUsuario?.Movil ?? "";
                    modeloActualizarUsuarioEmpresa.Telefono = empresaUsuario?.Telefono ?? "";
                    modeloActualizarUsuarioEmpresa.Correo = empresaUsuario?.Correo ?? "";
                    modeloActualizarUsuarioEmpresa.DireccionDomiciaria = empresaUsuario?.Direccion ?? "";
                    modeloActualizarUsuarioEmpresa.IdActividadEconomica = empresaUsuario?.IdActividadEconomica;
                    modeloActualizarUsuarioEmpresa.IdTipoContribuyenteRimpe = empresaUsuario?.IdTipoContribuyenteRimpe;
                    modeloActualizarUsuarioEmpresa.IdTipoExportador = empresaUsuario?.IdTipoExportador;
                    modeloActualizarUsuarioEmpresa.LogoEmpresa = "";
                    modeloActualizarUsuarioEmpresa.IdUsuario = IdUsuario;
                    modeloActualizarUsuarioEmpresa.NumDecimales = empresaUsuario.NumDecimales;
                    // NombreImagen receives only the extension of the stored path. For example, a
                    // RutaImagen ending in logo.png gives .png, and a null path gives null.
                    modeloActualizarUsuarioEmpresa.NombreImagen = Path.GetExtension(empresaUsuario.RutaImagen);
                    modeloActualizarUsuarioEmpresa.RutaImagen = empresaUsuario.RutaImagen;
                }

                return modeloActualizarUsuarioEmpresa;
            }
            catch (Exception e) { _logger.Error(e.Message); return null; }
        }
        /// <summary>
        /// Same mapping as CargarDatosEmpresa, but for an explicit user and company that must be
        /// joined by an active UsuariosxEmpresas row to an active company. It also fills IdEmpresa
        /// and never sets EsContribuyenteGeneral. A missing link makes the second query throw, and
        /// the method returns null.
        /// </summary>
        public PerfilUsuarioViewModel CargarDatosEmpresaMasUsuario(long IdEmpresa, long IdUsuario)

        {

            var modeloActualizarUsuarioEmpresa = new PerfilUsuarioViewModel();
            try
            {
                var QueryUsuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.Empresa.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == IdEmpresa).FirstOrDefault();
                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == QueryUsuarioEmpresa.IdEmpresa).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    modeloActualizarUsuarioEmpresa.IdUsuario = empresaUsuario.IdUsuario;
                    modeloActualizarUsuarioEmpresa.Ruc = empresaUsuario?.Ruc ?? "";
                    modeloActualizarUsuarioEmpresa.RazonSocial = empresaUsuario?.RazonSocial ?? "";
                    modeloActualizarUsuarioEmpresa.NombreComercial = empresaUsuario?.NombreComercial ?? "";
                    modeloActualizarUsuarioEmpresa.NumeroEstablecimientos = empresaUsuario.leyendaestablecimientos;
                    modeloActualizarUsuarioEmpresa.NumeroPuntoEmision = empresaUsuario.leyendapuntoemision;
                    modeloActualizarUsuarioEmpresa.ObligadollevarContabilidad = empresaUsuario?.ObligadoLlevarContabilidad ?? false;
                    modeloActualizarUsuarioEmpresa.EsContribuyenteEspecial = empresaUsuario?.EsContribuyenteEspecial ?? false;
                    modeloActualizarUsuarioEmpresa.NumerodeResolucion = empresaUsuario?.NumeroResolucion ?? "";
                    modeloActualizarUsuarioEmpresa.ImpresionPos = empresaUsuario.ImpresionPos ?? false;
                    
                    if (empresaUsuario.IdTipoContribuyenteRimpe > 0 && empresaUsuario.IdTipoContribuyenteRimpe != null)
                    {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = true;

                    }
                    else {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = false;
                    }



                    modeloActualizarUsuarioEmpresa.AgenteRetencíon = empresaUsuario?.EsAgenteRetencion ?? false;
                    modeloActualizarUsuarioEmpresa.Ciudad = empresaUsuario?.Ciudad ?? "";
                    modeloActualizarUsuarioEmpresa.Movil = empresaUsuario?.Movil ?? "";
                    modeloActualizarUsuarioEmpresa.Telefono = empresaUsuario?.Telefono ?? "";
                    modeloActualizarUsuarioEmpresa.Correo = empresaUsuario?.Correo ?? "";
                    modeloActualizarUsuarioEmpresa.DireccionDomiciaria = empresaUsuario?.Direccion ?? "";
                    modeloActualizarUsuarioEmpresa.IdActividadEconomica = empresaUsuario?.IdActividadEconomica;
                    modeloActualizarUsuarioEmpresa.IdTipoContribuyenteRimpe = empresaUsuario?.IdTipoContribuyenteRimpe;
                    modeloActualizarUsuarioEmpresa.IdTipoExportador = empresaUsuario?.IdTipoExportador;
                    modeloActualizarUsuarioEmpresa.LogoEmpresa = "";
                    // Replaces the owner id set above with the requested user, who does not have
                    // to be the company's owner.
                    modeloActualizarUsuarioEmpresa.IdUsuario = IdUsuario;
                    modeloActualizarUsuarioEmpresa.IdEmpresa = empresaUsuario.IdEmpresa;
                    modeloActualizarUsuarioEmpresa.NumDecimales = empresaUsuario.NumDecimales;
                    modeloActualizarUsuarioEmpresa.NombreImagen = Path.GetExtension(empresaUsuario.RutaImagen);
                    modeloActualizarUsuarioEmpresa.RutaImagen = empresaUsuario.RutaImagen;
                }
    

                return modeloActualizarUsuarioEmpresa;
            }
            catch (Exception e) { _logger.Error(e.Message); return null; }
        }
        /// <summary>
        /// Soft-deletes the first active company owned by IdUsuario by clearing Activo. If that
        /// user owns no active company, setting Activo on null throws and the caller gets Exitoso
        /// false with the exception text. The company's links, establishments and points of sale
        /// are left as they are.
        /// </summary>
        public ModeloBaseRespuesta Eliminar(long IdUsuario)
        {
            try
            {

                long IdUsuarios = _currentUser.Identity.GetUserId<long>();
                Empresa QueryValidarempresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuarios).FirstOrDefault();

                Empresa empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                empresaUsuario.Activo = false;

                _context.SaveChanges();
                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Deactivates a user's company link, and refuses when the target is the owner of the
        /// caller's company. The caller must own an active company. Otherwise EmpresaValidada is
        /// null, the comparison throws, and the result carries the exception message.
        /// </summary>
        public ModeloBaseRespuesta EliminarUser(long IdUsuario)
        {
            try
            {

                long IdUsuarios = _currentUser.Identity.GetUserId<long>();
                var EmpresaValidada = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuarios).FirstOrDefault();


               // Example: the caller owns a company whose IdUsuario is 10. EliminarUser(10)
               // returns the refusal message, while EliminarUser(11) deactivates a link of user
               // 11.
               if ( EmpresaValidada.IdUsuario != IdUsuario)
                {

                    // The link is chosen by user id alone, so for a user linked to several
                    // companies the first active link found is deactivated, whichever company it
                    // points to. If no link matches, setting Activo throws and the call ends in
                    // the failure response.
                    UsuariosxEmpresa empresaUsuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                    empresaUsuario.Activo = false;
                    _context.SaveChanges();
                }
                else {
                    return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "No se puede eliminar el usuario."  };

                }
                
                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Gathers the option lists for the profile screens: active economic activities, RIMPE
        /// contributor types, person types and exporter types, each projected to a small model. It
        /// adds a fixed list of decimal choices. There is no try block, so query errors reach the
        /// caller.
        /// </summary>
        public CatalogosPerfilUsuarioModel CargarCatalogosPerfil(long idUsuario)
        {
            CatalogosPerfilUsuarioModel catalogos = new CatalogosPerfilUsuarioModel();
            var idEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(x => x.IdEmpresa).FirstOrDefault();

            catalogos.Profesiones = _context.ActividadEconomicas.Where(x => x.Activo).Select(x => new ProfesionModel
            {
                Codigo = x.Codigo,
                IdActividadEconomica = x.IdActividadEconomica,
                Nombre = x.Nombre
            }).ToList();
            catalogos.TiposContribuyenteRimpe = _context.TipoContribuyenteRimpes.Where(x => x.Activo).Select(x => new TipoContribuyenteRimpeModel
            {
                Codigo = x.Codigo,
                Descripcion = x.Descripcion,
                IdTipoContribuyenteRimpe = x.IdTipoContribuyenteRimpe,
            }).ToList();
            catalogos.TiposPersona = _context.TipoPersonas.Where(x => x.Activo).Select(x => new TipoPersonaModel
            {
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                IdTipoPersona = x.IdTipoPersona
            }).ToList();
            catalogos.TiposExportador = _context.TipoExportadors.Where(x => x.Activo).Select(x => new TipoExportadorModel
            {
                Codigo = x.Codigo,
                IdTipoExportador = x.IdTipoExportador,
                Nombre = x.Nombre
            }).ToList();
            // The decimal choices are built in code, not read from the database. The entry with
            // value 0 carries a caption as its label, and the others offer 2, 4 and 6 places. The
            // save paths treat 0 differently: the create branch of EditarMiEmpresa and both
            // branches of CreaUsuarioEmpresa turn 0 into 2 or keep the stored value, while the
            // edit branch of EditarMiEmpresa stores 0 as given.
            var num1 = new NumeroDecimalesModel();
            var num2 = new NumeroDecimalesModel();
            var num3 = new NumeroDecimalesModel();
            var num5 = new NumeroDecimalesModel();
            num1.NumDecimales = 0;
            num1.codNumDecimales = "Número décimales";
            num2.NumDecimales = 2;
            num2.codNumDecimales = "2";
            num3.NumDecimales = 4;
            num3.codNumDecimales = "4";
            num5.NumDecimales = 6;
            num5.codNumDecimales = "6";
            // NumeroDecimales must already be a list on a new CatalogosPerfilUsuarioModel; these
            // Add calls do not create it.
            catalogos.NumeroDecimales.Add(num1);
            catalogos.NumeroDecimales.Add(num2);
            catalogos.NumeroDecimales.Add(num3);
            catalogos.NumeroDecimales.Add(num5);

            return catalogos;
        }
        /// <summary>
        /// Loads the company owned by IdUsuario, matched on Empresa.IdUsuario rather than through
        /// UsuariosxEmpresas, together with that user's first active plan. Unlike
        /// CargarDatosEmpresa, it sets EsContribuyenteGeneral explicitly in both directions. It
        /// copies IdRegimen only when it is 1, so other regimes come back with the model's initial
        /// IdRegimen.
        /// </summary>
        public PerfilUsuarioViewModel CargarDatosUsuarioEmpresa(long IdUsuario)
        {
            var modeloActualizarUsuarioEmpresa = new PerfilUsuarioViewModel();
            try
            {

                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    modeloActualizarUsuarioEmpresa.IdUsuario = empresaUsuario.IdUsuario;
                    modeloActualizarUsuarioEmpresa.Ruc = empresaUsuario?.Ruc ?? "";
                    modeloActualizarUsuarioEmpresa.RazonSocial = empresaUsuario?.RazonSocial ?? "";
                    modeloActualizarUsuarioEmpresa.NombreComercial = empresaUsuario?.NombreComercial ?? "";
                    modeloActualizarUsuarioEmpresa.NumeroEstablecimientos = empresaUsuario.leyendaestablecimientos;
                    modeloActualizarUsuarioEmpresa.NumeroPuntoEmision = empresaUsuario.leyendapuntoemision;
                    modeloActualizarUsuarioEmpresa.ObligadollevarContabilidad = empresaUsuario?.ObligadoLlevarContabilidad ?? false;
                    modeloActualizarUsuarioEmpresa.EsContribuyenteEspecial = empresaUsuario?.EsContribuyenteEspecial ?? false;
                    modeloActualizarUsuarioEmpresa.NumerodeResolucion = empresaUsuario?.NumeroResolucion ?? "";
                    if (empresaUsuario.IdTipoContribuyenteRimpe > 0 && empresaUsuario.IdTipoContribuyenteRimpe != null)
                    {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = true;

                    }
                    else {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteRimpe = false;
                    }
                    if (empresaUsuario.IdRegimen != null && empresaUsuario.IdRegimen == 1) {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteGeneral = true;
                        modeloActualizarUsuarioEmpresa.IdRegimen = empresaUsuario.IdRegimen;
                        }
                    else
                    {
                        modeloActualizarUsuarioEmpresa.EsContribuyenteGeneral = false;

                    }
                    modeloActualizarUsuarioEmpresa.AgenteRetencíon = empresaUsuario?.EsAgenteRetencion ?? false;
                    modeloActualizarUsuarioEmpresa.Ciudad = empresaUsuario?.Ciudad ?? "";
                    modeloActualizarUsuarioEmpresa.Movil = empresaUsuario?.Movil ?? "";
                    modeloActualizarUsuarioEmpresa.Telefono = empresaUsuario?.Telefono ?? "";
                    modeloActualizarUsuarioEmpresa.Correo = empresaUsuario?.Correo ?? "";
                    modeloActualizarUsuarioEmpresa.DireccionDomiciaria = empresaUsuario?.Direccion ?? "";
                    modeloActualizarUsuarioEmpresa.IdActividadEconomica = empresaUsuario?.IdActividadEconomica;
                    modeloActualizarUsuarioEmpresa.IdTipoContribuyenteRimpe = empresaUsuario?.IdTipoContribuyenteRimpe;
                    modeloActualizarUsuarioEmpresa.IdTipoExportador = empresaUsuario?.IdTipoExportador;
                    modeloActualizarUsuarioEmpresa.LogoEmpresa = "";
                    modeloActualizarUsuarioEmpresa.IdUsuario = IdUsuario;
                    modeloActualizarUsuarioEmpresa.NumDecimales = empresaUsuario.NumDecimales;
                    modeloActualizarUsuarioEmpresa.NombreImagen = Path.GetExtension(empresaUsuario.RutaImagen);
                    modeloActualizarUsuarioEmpresa.RutaImagen = empresaUsuario.RutaImagen;
                    // The plan is looked up by user, not by company; when the user has several
                    // active plans, the first row the query returns is used. FechaInicioPlan and
                    // DateStartPlan both receive the plan's start date. Without an active plan,
                    // the four plan fields keep their initial values.
                    var planxUsuario = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                    if (planxUsuario != null)
                    {
                        modeloActualizarUsuarioEmpresa.IdTipoPlan = planxUsuario.IdTipoPlan;
                        modeloActualizarUsuarioEmpresa.FechaInicioPlan = planxUsuario.FechaInicialPlan;
                        modeloActualizarUsuarioEmpresa.DateStartPlan = planxUsuario.FechaInicialPlan;
                        modeloActualizarUsuarioEmpresa.FechaFinalPlan = planxUsuario.FechaFinalPlan;
                    }
                  
                }

                return modeloActualizarUsuarioEmpresa;
            }
            catch (Exception e) { _logger.Error(e.Message); return null; }
        }
        /// <summary>
        /// Maps one active company, chosen by id rather than by the caller, into the renewal view
        /// model. It fills neither IdEmpresa nor any plan field. An unknown id returns an empty
        /// model, and an exception returns null.
        /// </summary>
        public PerfilUsuarioRenovarPlanViewModel CargarDatosRenovacionPlanEmpresa(long IdEmpresa)
        {
            var modeloActualizarRenovarPlan = new PerfilUsuarioRenovarPlanViewModel();
            try
            {

                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    modeloActualizarRenovarPlan.IdUsuario = empresaUsuario.IdUsuario;
                    modeloActualizarRenovarPlan.Ruc = empresaUsuario?.Ruc ?? "";
                    modeloActualizarRenovarPlan.RazonSocial = empresaUsuario?.RazonSocial ?? "";
                    modeloActualizarRenovarPlan.NombreComercial = empresaUsuario?.NombreComercial ?? "";
                    modeloActualizarRenovarPlan.NumeroEstablecimientos = empresaUsuario.leyendaestablecimientos;
                    modeloActualizarRenovarPlan.NumeroPuntoEmision = empresaUsuario.leyendapuntoemision;
                    modeloActualizarRenovarPlan.ObligadollevarContabilidad = empresaUsuario?.ObligadoLlevarContabilidad ?? false;
                    modeloActualizarRenovarPlan.EsContribuyenteEspecial = empresaUsuario?.EsContribuyenteEspecial ?? false;
                    modeloActualizarRenovarPlan.NumerodeResolucion = empresaUsuario?.NumeroResolucion ?? "";
                    if (empresaUsuario.IdTipoContribuyenteRimpe > 0 && empresaUsuario.IdTipoContribuyenteRimpe != null)
                    {
                        modeloActualizarRenovarPlan.EsContribuyenteRimpe = true;

                    }
                    else
                    {
                        modeloActualizarRenovarPlan.EsContribuyenteRimpe = false;
                    }

                    modeloActualizarRenovarPlan.AgenteRetencíon = empresaUsuario?.EsAgenteRetencion ?? false;
                    modeloActualizarRenovarPlan.Ciudad = empresaUsuario?.Ciudad ?? "";
                    modeloActualizarRenovarPlan.Movil = empresaUsuario?.Movil ?? "";
                    modeloActualizarRenovarPlan.Telefono = empresaUsuario?.Telefono ?? "";
                    modeloActualizarRenovarPlan.Correo = empresaUsuario?.Correo ?? "";
                    modeloActualizarRenovarPlan.DireccionDomiciaria = empresaUsuario?.Direccion ?? "";
                    modeloActualizarRenovarPlan.IdActividadEconomica = empresaUsuario?.IdActividadEconomica;
                    modeloActualizarRenovarPlan.IdTipoContribuyenteRimpe = empresaUsuario?.IdTipoContribuyenteRimpe;
                    modeloActualizarRenovarPlan.IdTipoExportador = empresaUsuario?.IdTipoExportador;
                    modeloActualizarRenovarPlan.LogoEmpresa = "";
                    modeloActualizarRenovarPlan.NumDecimales = empresaUsuario.NumDecimales;
                    modeloActualizarRenovarPlan.NombreImagen = Path.GetExtension(empresaUsuario.RutaImagen);
                    modeloActualizarRenovarPlan.RutaImagen = empresaUsuario.RutaImagen;
                }

                return modeloActualizarRenovarPlan;
            }
            catch (Exception e) { _logger.Error(e.Message); return null; }
        }


        /// <summary>
        /// Replaces a company's active plan. It deactivates the company's first active
        /// PlanesxUsuarios row and inserts a new row whose price and duration come from the chosen
        /// TipoPlanes entry. An unknown or inactive company returns a plain ModeloBaseRespuesta
        /// with nothing set. A missing IdTipoPlan returns the failure message about no assigned
        /// plan.
        /// </summary>
        public ModeloBaseRespuesta GuardarRenovacionPlanEmpresa(PerfilUsuarioRenovarPlanViewModel modelo, long IdUsuario)
        {
            ModeloBaseRespuesta result = new ModeloBaseRespuesta();
            try
            {
                DateTime dateInicio = modelo.FechaInicioPlan ?? DateTime.Now;
                DateTime dateFinalPlan = modelo.FechaFinalPlan ?? DateTime.Now;
                // The company comes from modelo.IdEmpresa. The IdUsuario parameter is only echoed
                // back in result.IdUsuario, while the new plan row belongs to the company's owner.
                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == modelo.IdEmpresa);
                if (empresa != null)
                {
                    var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true);
                    var listaUsuariosEmpresa = _context.UsuariosxEmpresas.Where(c => c.IdUsuario == 1).ToList();
                    var planUsuario = _context.PlanesxUsuarios.FirstOrDefault(C => C.Activo && C.IdEmpresa == empresa.IdEmpresa);
                    var planesUsuarios = _context.PlanesxUsuarios.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa).ToList();
                    // Null and non-positive plan ids both lead to the failure branch further down.
                    if (modelo.IdTipoPlan != null && modelo.IdTipoPlan > 0)
                    {
                        try
                        {
                            // The old plan is deactivated and saved before the new one is built.
                            // If building the new plan then fails, the deactivation is already
                            // stored, and the company is left with no active plan.
                            if (planUsuario != null)
                            {
                                planUsuario.Activo = false;
                                planUsuario.FechaEliminacion = DateTime.Now;
                                planUsuario.UsuarioEliminacion = "SYSTEM";
                                _context.SaveChanges();
                            }

                            if (modelo.IdTipoPlan != null && modelo.IdTipoPlan > 0)
                            {
                                PlanesxUsuarios planxUsuario = new PlanesxUsuarios();
                                // A plan id with no TipoPlanes row leaves tipoPlan null, and the
                                // next lines throw into the inner catch.
                                var tipoPlan = _context.TipoPlanes.FirstOrDefault(c => c.IdTipoPlan == modelo.IdTipoPlan);
                                planxUsuario.IdTipoPlan = modelo.IdTipoPlan ?? 0;
                                planxUsuario.IdUsuario = empresa.IdUsuario;
                                planxUsuario.Valor = tipoPlan.Valor;
                                planxUsuario.VigenciaPlan = tipoPlan.DuracionMeses;
                                // FechaInicioPlan falls back to the current time when it is not
                                // posted. AddMonths keeps the day of the month where it can and
                                // clamps it otherwise. A start on the 31st with a one-month plan
                                // ends on the last day of the following month, and a twelve-month
                                // plan normally ends on the same day one year later.
                                planxUsuario.FechaInicialPlan = modelo.FechaInicioPlan ?? DateTime.Now;
                                planxUsuario.FechaFinalPlan = planxUsuario.FechaInicialPlan.AddMonths(tipoPlan.DuracionMeses);
                                // The emitted-document counter starts at zero on every new plan
                                // row.
                                planxUsuario.CantidadDocumentosEmitidos = 0;
                                planxUsuario.IdEmpresa = empresa.IdEmpresa;
                                planxUsuario.Activo = true;
                                planxUsuario.FechaCreacion = DateTime.Now;
                                planxUsuario.UsuarioCreacion = "SYSTEM";

                                _context.PlanesxUsuarios.Add(planxUsuario);
                                _context.SaveChanges();
                                result.Mensaje = "Se renovó correctamente el plan.";
                                result.Exitoso = true;
                                result.IdUsuario = IdUsuario;
                                return result;
                            }



                        }
                        catch (Exception e)
                        {

                            // Reports the inner exception's text, which for an EF
                            // DbUpdateException carries the underlying error. An exception with no
                            // inner exception makes this line throw again. That new exception goes
                            // to the outer catch, which logs it and returns its message.
                            result.Mensaje = e.InnerException.Message;
                            result.Exitoso = false;
                            result.IdUsuario = IdUsuario;
                            return result;
                        }
                    }
                    else {
                        result.Mensaje = "Error. La empresa no tiene plan asignado.";
                        result.Exitoso = false;
                        result.IdUsuario = IdUsuario;
                        return result;
                    }
                   
                }
            

                // Reached only when no active company has modelo.IdEmpresa.
                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Updates the company the signed-in user is linked to. When there is no active link, it
        /// creates a company owned by the user instead. Ruc and RazonSocial are written only on
        /// creation; the edit branch leaves them as stored.
        /// </summary>
        public ModeloBaseRespuesta EditarMiEmpresa(PerfilUsuarioViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var UsuarioEmpresaLogeado = _context.UsuariosxEmpresas.Where(c => c.Activo && c.Empresa.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // The null check keeps the second query from being built from a missing link.
                // Without a link, the create branch runs.
                var Empresa = UsuarioEmpresaLogeado == null ? null : _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioEmpresaLogeado.IdEmpresa);
                if (Empresa != null)
                {
                    // Saving also makes the caller the company's owner. A linked non-owner who
                    // edits therefore takes over Empresa.IdUsuario and from then on passes the
                    // ownership lookups used by other methods.
                    Empresa.IdUsuario = IdUsuario;
                    Empresa.NombreComercial = modelo.NombreComercial;
                    Empresa.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                    Empresa.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    Empresa.NumeroResolucion = modelo.NumerodeResolucion;
                    Empresa.EsAgenteRetencion = modelo.AgenteRetencíon;
                    Empresa.Ciudad = modelo.Ciudad;
                    Empresa.Movil = modelo.Movil;
                    Empresa.Telefono = modelo.Telefono;
                    Empresa.Correo = modelo.Correo;
                    Empresa.Direccion = modelo.DireccionDomiciaria;
                    Empresa.ResolucionContribuyenteEspecial = modelo.ResolucionContribuyenteEspecial;
                    Empresa.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                    Empresa.leyendapuntoemision = modelo.NumeroPuntoEmision;
                    // Null becomes 2, but an explicit 0 is stored as 0.
                    Empresa.NumDecimales = modelo.NumDecimales.GetValueOrDefault(2);
                    // An empty posted path keeps the stored image path, so the logo survives edits
                    // that do not upload one.
                    Empresa.RutaImagen = string.IsNullOrEmpty(modelo.RutaImagen) ? Empresa.RutaImagen : modelo.RutaImagen;
                

                    // Activity and exporter ids are written only when positive, so this method can
                    // set them but never clear them.
                    if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                    {
                        Empresa.IdActividadEconomica = modelo.IdActividadEconomica;
                    }



                    // The regime is recomputed from scratch on every edit. Both fields are
                    // cleared, then the first matching flag wins, in this order: General gives 1,
                    // Especial gives 3, and RIMPE with a positive type gives 2. If nothing
                    // matches, both fields stay null.
                    Empresa.IdTipoContribuyenteRimpe = null;
                    Empresa.IdRegimen = null;
                    if (modelo.EsContribuyenteGeneral)
                    {

                        Empresa.IdRegimen = 1;

                    }
                    else if (modelo.EsContribuyenteEspecial)									   
                    {
                        Empresa.EsContribuyenteEspecial = true;
                        Empresa.IdRegimen = 3;
                    }

                    else {


                            if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null && modelo.EsContribuyenteRimpe )
                           {
                                Empresa.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                                Empresa.IdRegimen = 2;
                            }
                         

                        

                    }

                  
                    // This check runs after the chain above and overrides it. When both
                    // EsContribuyenteGeneral and EsContribuyenteSimplificadoSociedades are posted,
                    // IdRegimen ends as 4. A RIMPE type set above stays when the regime becomes 4.
                    if (modelo.EsContribuyenteSimplificadoSociedades)
                    {
                        Empresa.IdRegimen = 4;

                    }




                    if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                    {
                        Empresa.IdTipoExportador = modelo.IdTipoExportador;
                    }



                    // ImpresionPos is copied as posted on both branches.
                    Empresa.ImpresionPos = modelo.ImpresionPos;

                    _context.SaveChanges();
                }
                else
                {
                    // Creates a new company owned by the caller. Only the Empresa row is added
                    // here: no UsuariosxEmpresa link, default customer or document types. The
                    // lookup at the top goes through the link table, so later calls reach the edit
                    // branch only after a link exists, such as the one CreaUsuarioEmpresa or
                    // EditarUsuarioEmpresa adds.
                    var registro = new Empresa();
                    registro.IdUsuario = IdUsuario;
                    registro.Ruc = modelo.Ruc;
                    registro.RazonSocial = modelo.RazonSocial;
                    registro.NombreComercial = modelo.NombreComercial;
                    registro.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                    registro.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    registro.NumeroResolucion = modelo.NumerodeResolucion;
                    registro.ResolucionContribuyenteEspecial = modelo.ResolucionContribuyenteEspecial;
                    registro.EsAgenteRetencion = modelo.AgenteRetencíon;
                    registro.Ciudad = modelo.Ciudad;
                    registro.Movil = modelo.Movil;
                    registro.Telefono = modelo.Telefono;
                    registro.Correo = modelo.Correo;
                    registro.Direccion = modelo.DireccionDomiciaria;
                    registro.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                    registro.leyendapuntoemision = modelo.NumeroPuntoEmision;
                    registro.ImpresionPos = modelo.ImpresionPos;


                    if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                    {
                        registro.IdActividadEconomica = modelo.IdActividadEconomica;
                    }


                        // On creation the regime handling is narrower than on edit. A RIMPE type
                        // and General (1) are recorded, but Especial and Simplificado do not set
                        // IdRegimen. EsContribuyenteEspecial is still saved as a flag.
                        if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null && modelo.EsContribuyenteRimpe )
                    {
                        registro.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                    }
                    if (modelo.EsContribuyenteGeneral)
                    {
                        registro.IdRegimen = 1;

                    } 

             

                    if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                    {
                        registro.IdTipoExportador = modelo.IdTipoExportador;
                    }

                    // For a new company, 0 and null both become 2, unlike the edit branch.
                    if (modelo.NumDecimales == null || modelo.NumDecimales == 0)
                    {
                        registro.NumDecimales = 2;
                    }
                    else {
                        registro.NumDecimales = modelo.NumDecimales.GetValueOrDefault(2);
                    }






                    registro.Activo = true;
                    registro.FechaCreacion = DateTime.Now;
                    registro.UsuarioCreacion = "SYSTEM";
                    _context.Empresas.Add(registro);
                    _context.SaveChanges();
                }
                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Overwrites the company owned by modelo.IdUsuario inside an explicit transaction,
        /// including Ruc and RazonSocial. IdRegimen is not touched. If no company is found, it
        /// returns Exitoso false without a message and disposes the transaction without committing.
        /// </summary>
        public PerfilUsuarioModel EditarPerfil(PerfilUsuarioModel modelo)
        {


            // Only one SaveChanges runs inside the transaction. The transaction makes the commit
            // explicit and lets the catch roll back if SaveChanges fails. Leaving the using block
            // without Commit also rolls back.
            using (var dbContextTransaction = _context.Database.BeginTransaction())
            {
                try
                {
                    long IdUsuario = modelo.IdUsuario;
                    var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                    if (empresaUsuario != null)
                    {
                        empresaUsuario.IdUsuario = IdUsuario;
                        empresaUsuario.Ruc = modelo.Ruc;
                        empresaUsuario.RazonSocial = modelo.RazonSocial;
                        empresaUsuario.NombreComercial = modelo.NombreComercial;
                        empresaUsuario.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                        empresaUsuario.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                        empresaUsuario.NumeroResolucion = modelo.NumerodeResolucion;
                        empresaUsuario.EsAgenteRetencion = modelo.AgenteRetencíon;
                        empresaUsuario.Ciudad = modelo.Ciudad;
                        empresaUsuario.Movil = modelo.Movil;
                        empresaUsuario.Telefono = modelo.Telefono;
                        empresaUsuario.Correo = modelo.Correo;
                        empresaUsuario.Direccion = modelo.DireccionDomiciaria;
                        empresaUsuario.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                        empresaUsuario.leyendapuntoemision = modelo.NumeroPuntoEmision;
                        empresaUsuario.NumDecimales = modelo.NumDecimales ?? 2;
                        // Unlike EditarMiEmpresa, RutaImagen is replaced even when the posted
                        // value is null or empty.
                        empresaUsuario.RutaImagen = modelo.RutaImagen;
                        empresaUsuario.UsuarioModificacion = "System";
                        empresaUsuario.FechaModificacion = DateTime.Now;
                        if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                        {
                            empresaUsuario.IdActividadEconomica = modelo.IdActividadEconomica;
                        }

                        // A RIMPE type is kept only when it is positive and EsContribuyenteRimpe
                        // is set; any other combination clears it.
                        if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null && modelo.EsContribuyenteRimpe)
                        {
                            empresaUsuario.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                        }
                        else
                        {
                            empresaUsuario.IdTipoContribuyenteRimpe = null;
                        }


                        if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                        {
                            empresaUsuario.IdTipoExportador = modelo.IdTipoExportador;
                        }
                        _context.SaveChanges();
                        dbContextTransaction.Commit();
                        return new PerfilUsuarioModel();
                    }
                    return new PerfilUsuarioModel { Exitoso = false };
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                    dbContextTransaction.Rollback();
                    return new PerfilUsuarioModel { Exitoso = false, Mensaje = e.Message };
                }
            }
        }
        /// <summary>
        /// Works out where a company logo would be stored and saves that path on the company owned
        /// by the caller. The file itself is not written here. The path is a fixed root, then a
        /// folder named after the posted Ruc, then the word logo followed by the uploaded file's
        /// extension.
        /// </summary>
        public ModeloBaseRespuesta GuardarRutaImagen(PerfilUsuarioViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    // Uses modelo.Ruc, not the stored company Ruc, and needs modelo.ArchivoLogo. A
                    // null upload or a null Ruc throws and ends in the failure response.
                    string ruta = System.IO.Path.Combine(@"C:\PruebasFacturacion", "LogosEstablecimiento", modelo.Ruc, "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName));
                    empresaUsuario.RutaImagen = ruta;
                    _context.SaveChanges();
                }


                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Loads the caller's company and its first establishment, then calls SaveChanges. The
        /// loaded establishment is not changed, so the only effect is to flush whatever is pending
        /// on the shared context at that moment. The logo branches of the establishment methods
        /// below call it after writing the file and ignore its result.
        /// </summary>
        public ModeloBaseRespuesta GuardarRutaImagenEs(ItemEstablecimientoViewModel modelo)
        {
            try
            {


                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // This query is built before the null check, so a caller with no owned company
                // throws here and gets the failure response.
                var repositorioEstablecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault();
                if (empresaUsuario != null)
                {
                    _context.SaveChanges();
                   
                }


                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Copies an uploaded file into a byte array. SetLength sizes the buffer and a single Read
        /// call fills it. GetBuffer returns the whole internal array, whose capacity follows
        /// MemoryStream's growth rule, so it can be longer than the file. For example, a 100-byte
        /// upload yields a 256-byte array that ends in zeros.
        /// </summary>
        byte[] readFileContents(HttpPostedFileBase file)
        {
            var inputStream = file.InputStream;
            var memoryStream = new MemoryStream();
            memoryStream.SetLength(inputStream.Length);
            inputStream.Read(memoryStream.GetBuffer(), 0, (int)inputStream.Length);
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream.GetBuffer();
        }
        /// <summary>
        /// Creates or updates the company owned by IdUsuario from the profile form, makes sure the
        /// user is linked to it, and makes sure the company has its two default document types. A
        /// brand-new company also gets a default customer Persona. Each step saves on its own with
        /// no transaction, so a failure partway keeps the rows saved before it, and the outer catch
        /// returns Exitoso false.
        /// </summary>
        public ModeloBaseRespuesta CreaUsuarioEmpresa(PerfilUsuarioViewModel modelo, long IdUsuario)
        {
            try
            {


                // Ownership decides the branch: an existing active company whose IdUsuario is this
                // user is updated, and otherwise a new one is created.
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                if (empresa != null)
                {
                    empresa.IdUsuario = IdUsuario;
                    empresa.Ruc = modelo.Ruc;
                    empresa.RazonSocial = modelo.RazonSocial;
                    empresa.NombreComercial = modelo.NombreComercial;
                    empresa.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                    empresa.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    empresa.EsAgenteRetencion = modelo.AgenteRetencíon;
                    empresa.Ciudad = modelo.Ciudad;
                    empresa.Movil = modelo.Movil;
                    empresa.Telefono = modelo.Telefono;
                    empresa.Correo = modelo.Correo;
                    empresa.Direccion = modelo.DireccionDomiciaria;
                    empresa.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                    empresa.leyendapuntoemision = modelo.NumeroPuntoEmision;


                    if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                    {
                        empresa.IdActividadEconomica = modelo.IdActividadEconomica;
                    }
                    // Regime choice: General gives 1; otherwise Especial gives 3; otherwise a
                    // positive RIMPE type with EsContribuyenteRimpe gives 2 with that type;
                    // otherwise both fields are cleared. Example: with Especial and RIMPE both
                    // posted the result is 3 and no RIMPE type, because the chain stops at the
                    // first match.
                    if (modelo.EsContribuyenteGeneral)
                    {
                        empresa.IdTipoContribuyenteRimpe = null;
                        empresa.IdRegimen = 1;

                    }else if (modelo.EsContribuyenteEspecial)
                    {
                        empresa.IdTipoContribuyenteRimpe = null;
                        empresa.IdRegimen = 3;
                    }

                    else {
                        if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null && modelo.EsContribuyenteRimpe )
                        {
                            empresa.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                            empresa.IdRegimen = 2;
                        }
                        else
                        {
                            empresa.IdTipoContribuyenteRimpe = null;
                            empresa.IdRegimen = null;
                        }
                    }

               

                    if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                    {
                        empresa.IdTipoExportador = modelo.IdTipoExportador;
                    }

                    // On update, a missing or zero decimal count keeps the stored value. A null
                    // resolution number likewise keeps the stored one.
                    if (modelo.NumDecimales > 0 && modelo.NumDecimales != null)
                    {
                        empresa.NumDecimales = modelo.NumDecimales;
                    }

                    if (modelo.NumerodeResolucion != null) {
                        empresa.NumeroResolucion = modelo.NumerodeResolucion;
                    }


                    // The link lookup runs after the save, and an existing active link is not
                    // duplicated.
                    _context.SaveChanges();
                    var UsuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == empresa.IdEmpresa).FirstOrDefault();
                    if (UsuariosxEmpresa == null)
                    {
                        UsuariosxEmpresa newUsuarioxEmpresa = new UsuariosxEmpresa();
                        newUsuarioxEmpresa.IdEmpresa = empresa.IdEmpresa;
                        newUsuarioxEmpresa.IdUsuario = IdUsuario;
                        newUsuarioxEmpresa.Activo = true;
                        newUsuarioxEmpresa.FechaCreacion = DateTime.Now;
                        newUsuarioxEmpresa.UsuarioCreacion = "SYSTEM";
                        _context.UsuariosxEmpresas.Add(newUsuarioxEmpresa);
                        _context.SaveChanges();

                    }
                }
                else
                {
                    // Creates a new company. Unlike the update branch, this branch also records
                    // NombreActividadEconomica.
                    var registro = new Empresa();
                    registro.IdUsuario = IdUsuario;
                    registro.Ruc = modelo.Ruc;
                    registro.RazonSocial = modelo.RazonSocial;
                    registro.NombreComercial = modelo.NombreComercial;
                    registro.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                    registro.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    registro.EsAgenteRetencion = modelo.AgenteRetencíon;
                    registro.Ciudad = modelo.Ciudad;
                    registro.Movil = modelo.Movil;
                    registro.Telefono = modelo.Telefono;
                    registro.Correo = modelo.Correo;
                    registro.Direccion = modelo.DireccionDomiciaria;
                    registro.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                    registro.leyendapuntoemision = modelo.NumeroPuntoEmision;
                    registro.NombreActividadEconomica = modelo.ActividadEconomica;


                    if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                    {
                        registro.IdActividadEconomica = modelo.IdActividadEconomica;
                    }
                    if (modelo.EsContribuyenteGeneral)
                    {
                        registro.IdTipoContribuyenteRimpe = null;
                        registro.IdRegimen = 1;

                    } else if (modelo.EsContribuyenteEspecial)
                    {
                        registro.IdTipoContribuyenteRimpe = null;
                        registro.IdRegimen = 3;
                    }
                    else {

                        if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null && modelo.EsContribuyenteRimpe)
                        {
                            registro.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                            registro.IdRegimen = 2;
                        }
                        else
                        {
                            registro.IdTipoContribuyenteRimpe = null;
                            registro.IdRegimen = null;
                        }
                    }
                   

                    if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                    {
                        registro.IdTipoExportador = modelo.IdTipoExportador;
                    }

                    // Zero or null becomes 2 here.
                    if (modelo.NumDecimales > 0 && modelo.NumDecimales != null)
                    {
                        registro.NumDecimales = modelo.NumDecimales;
                    }
                    else { registro.NumDecimales = 2; }


                    if (modelo.NumerodeResolucion != null)
                    {
                        registro.NumeroResolucion = modelo.NumerodeResolucion;
                    }

                    registro.Activo = true;
                    registro.FechaCreacion = DateTime.Now;
                    registro.UsuarioCreacion = "SYSTEM";
                    _context.Empresas.Add(registro);
                    // registro.IdEmpresa is read after this SaveChanges, when EF writes back a
                    // store-generated key. The link, the default customer and the document types
                    // below all use that id.
                    _context.SaveChanges();
                    var UsuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == registro.IdEmpresa).FirstOrDefault();
                    if (UsuariosxEmpresa == null)
                    {
                        UsuariosxEmpresa newUsuarioxEmpresa = new UsuariosxEmpresa();
                        newUsuarioxEmpresa.IdEmpresa = registro.IdEmpresa;
                        newUsuarioxEmpresa.IdUsuario = IdUsuario;
                        newUsuarioxEmpresa.Activo = true;
                        newUsuarioxEmpresa.FechaCreacion = DateTime.Now;
                        newUsuarioxEmpresa.UsuarioCreacion = "SYSTEM";
                        _context.UsuariosxEmpresas.Add(newUsuarioxEmpresa);
                        _context.SaveChanges();
                    }

                    // Adds a default customer for the new company. The try only rethrows, so a
                    // failure here still reaches the outer catch, while the company and link saved
                    // above remain.
                    try
                    {
                        //define datos cliente consumidor final
                        var consumidor = new Persona();
                        // These catalog rows are looked up by fixed names, and if no active row
                        // matches, the property reads below throw. Regimen takes the first active
                        // row, with no other filter.
                        var TipoPersona = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre == "Natural");
                        var Regimen = _context.Regimens.FirstOrDefault(c => c.Activo);

                            var TipoIdentificacion = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion=="Cedula");

                        consumidor.IdTipoTipoPersona = TipoPersona.IdTipoPersona;
                        consumidor.EsContribuyenteEspecial = false;
                        // Identificacion, Ruc and NumIdentificacion share one fixed value. The
                        // customer is owned by IdUsuario, scoped to registro.IdEmpresa, and marked
                        // as a client only.
                        consumidor.Identificacion = "9999999999";
                        consumidor.Ruc = "9999999999";
                        consumidor.RazonSocial = "Consumidor Final";
                        consumidor.NombreComercial = "Consumidor Final";
                        consumidor.Direccion = "Guayaquil";
                        consumidor.Telefono = "";
                        consumidor.Extranjero = false;
                        consumidor.Correo = "";
                        consumidor.Correo2 = "";
                        consumidor.IdUsuario = IdUsuario;
                        consumidor.EsAgenteRetencion = false;
                        consumidor.IdRegimen = Regimen.IdRegimen;
                        consumidor.NumIdentificacion = "9999999999";
                        consumidor.ObligadoLlevarContabilidad = false;
                        consumidor.NumeroResolucion = "";
                        consumidor.Ciudad = "Guayaquil";
                        consumidor.Movil = "";
                        consumidor.IdEmpresa = registro.IdEmpresa;
                        consumidor.IdTipoIdentificacion = TipoIdentificacion.IdTipoIdentificacion;
                        consumidor.EsCliente = true;
                        consumidor.EsProveedor = false;
                        consumidor.Activo = true;
                        consumidor.FechaCreacion = DateTime.Now;
                        consumidor.UsuarioCreacion = "SYSTEM";
                        _context.Personas.Add(consumidor);
                        _context.SaveChanges();

                    }
                    catch (Exception)
                    {
                        // throw; rethrows the same exception with its original stack trace.
                        throw;
                    }
                   
                }
                // Reloads the owned company so both branches continue with the same variable. If
                // the user owns more than one active company, the first one the query returns is
                // used.
                empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // Each default document type is looked up by company and exact name before it is
                // inserted, so calling this method again does not duplicate it. Both types get
                // code 001, sequence 1 and DocumentoSri false.
                var ExistTD = _context.TipoDocumentos.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Nombre == "Orden de facturación").FirstOrDefault();
                if (ExistTD == null)
                {
                    TipoDocumento newTipoDoc = new TipoDocumento();
                    newTipoDoc.Codigo = "001";
                    newTipoDoc.Nombre = "Orden de facturación";
                    newTipoDoc.IdEmpresa = empresa.IdEmpresa;
                    newTipoDoc.SecuenciaDocumento = 1;
                    newTipoDoc.DocumentoSri = false;
                    newTipoDoc.Activo = true;
                    newTipoDoc.FechaCreacion = DateTime.Now;
                    newTipoDoc.UsuarioCreacion = "SYSTEM";
                    _context.TipoDocumentos.Add(newTipoDoc);
                    _context.SaveChanges();
                }
                var ExistTDF = _context.TipoDocumentos.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Nombre == "Factura").FirstOrDefault();
                if (ExistTDF == null)
                {
                    TipoDocumento newTipoDoc = new TipoDocumento();
                    newTipoDoc.Codigo = "001";
                    newTipoDoc.Nombre = "Factura";
                    newTipoDoc.IdEmpresa = empresa.IdEmpresa;
                    newTipoDoc.SecuenciaDocumento = 1;
                    newTipoDoc.DocumentoSri = false;
                    newTipoDoc.Activo = true;
                    newTipoDoc.FechaCreacion = DateTime.Now;
                    newTipoDoc.UsuarioCreacion = "SYSTEM";
                    _context.TipoDocumentos.Add(newTipoDoc);
                    _context.SaveChanges();
                }



                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Inserts a new Empresa on every call without checking for an existing one, links the user
        /// to it, and adds the same two default document types as CreaUsuarioEmpresa. It sets
        /// neither IdRegimen nor NumDecimales and creates no default customer.
        /// ValidarDatosNuevoUsuario reports existing Correo, RazonSocial or Ruc values.
        /// </summary>
        public ModeloBaseRespuesta CreaUsuarioEmpresaExterno(UsuarioExternoViewModel modelo, long IdUsuario)
        {
            try
            {


                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var registro = new Empresa();
                registro.IdUsuario = IdUsuario;
                registro.Ruc = modelo.Ruc;
                registro.RazonSocial = modelo.RazonSocial;
                registro.NombreComercial = modelo.NombreComercial;
                registro.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
                registro.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                registro.NumeroResolucion = modelo.NumerodeResolucion;
                registro.EsAgenteRetencion = modelo.AgenteRetencíon;
                registro.Ciudad = modelo.Ciudad;
                registro.Movil = modelo.Movil;
                registro.Telefono = modelo.Telefono;
                registro.Correo = modelo.Correo;
                registro.Direccion = modelo.DireccionDomiciaria;
                registro.leyendaestablecimientos = modelo.NumeroEstablecimientos;
                registro.leyendapuntoemision = modelo.NumeroPuntoEmision;
                registro.NombreActividadEconomica = modelo.ActividadEconomica;


                if (modelo.IdActividadEconomica > 0 && modelo.IdActividadEconomica != null)
                {
                    registro.IdActividadEconomica = modelo.IdActividadEconomica;
                }
                // The RIMPE type is stored whenever it is positive; no flag is consulted.
                if (modelo.IdTipoContribuyenteRimpe > 0 && modelo.IdTipoContribuyenteRimpe != null)
                {
                    registro.IdTipoContribuyenteRimpe = modelo.IdTipoContribuyenteRimpe;
                }

                if (modelo.IdTipoExportador > 0 && modelo.IdTipoExportador != null)
                {
                    registro.IdTipoExportador = modelo.IdTipoExportador;
                }

                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                registro.UsuarioCreacion = "SYSTEM";
                _context.Empresas.Add(registro);
                _context.SaveChanges();
                // Runs after SaveChanges so that registro.IdEmpresa is filled; an existing active
                // link is not duplicated.
                var UsuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == registro.IdEmpresa).FirstOrDefault();
                if (UsuariosxEmpresa == null)
                {
                    UsuariosxEmpresa newUsuarioxEmpresa = new UsuariosxEmpresa();
                    newUsuarioxEmpresa.IdEmpresa = registro.IdEmpresa;
                    newUsuarioxEmpresa.IdUsuario = IdUsuario;
                    newUsuarioxEmpresa.Activo = true;
                    newUsuarioxEmpresa.FechaCreacion = DateTime.Now;
                    newUsuarioxEmpresa.UsuarioCreacion = "SYSTEM";
                    _context.UsuariosxEmpresas.Add(newUsuarioxEmpresa);
                    _context.SaveChanges();
                }
                var ExistTDF = _context.TipoDocumentos.Where(c => c.Activo && c.IdEmpresa == registro.IdEmpresa && c.Nombre == "Orden de facturación").FirstOrDefault();
                if (ExistTDF == null)
                {
                    TipoDocumento newTipoDoc = new TipoDocumento();
                    newTipoDoc.Codigo = "001";
                    newTipoDoc.Nombre = "Orden de facturación";
                    newTipoDoc.IdEmpresa = registro.IdEmpresa;
                    newTipoDoc.SecuenciaDocumento = 1;
                    newTipoDoc.DocumentoSri = false;
                    newTipoDoc.Activo = true;
                    newTipoDoc.FechaCreacion = DateTime.Now;
                    newTipoDoc.UsuarioCreacion = "SYSTEM";
                    _context.TipoDocumentos.Add(newTipoDoc);
                    _context.SaveChanges();
                }
                var ExistTDF2 = _context.TipoDocumentos.Where(c => c.Activo && c.IdEmpresa == registro.IdEmpresa && c.Nombre == "Factura").FirstOrDefault();
                if (ExistTDF2 == null)
                {
                    TipoDocumento newTipoDoc = new TipoDocumento();
                    newTipoDoc.Codigo = "001";
                    newTipoDoc.Nombre = "Factura";
                    newTipoDoc.IdEmpresa = registro.IdEmpresa;
                    newTipoDoc.SecuenciaDocumento = 1;
                    newTipoDoc.DocumentoSri = false;
                    newTipoDoc.Activo = true;
                    newTipoDoc.FechaCreacion = DateTime.Now;
                    newTipoDoc.UsuarioCreacion = "SYSTEM";
                    _context.TipoDocumentos.Add(newTipoDoc);
                    _context.SaveChanges();
                }

                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Does not change company fields. It ensures the owner's link, ensures the Orden de
        /// facturación document type (not Factura), and creates or updates the owner's plan from
        /// the posted IdTipoPlan and FechaInicioPlan.
        /// </summary>
        public ModeloBaseRespuesta EditarUsuarioEmpresa(PerfilUsuarioViewModel modelo, long IdUsuario)
        {
            try
            {


                // The company is found by ownership. If there is none, the if block is skipped,
                // but the document type query after it dereferences empresa, and the call ends in
                // the failure response.
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                if (empresa != null)
                {
                    var UsuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == empresa.IdEmpresa).FirstOrDefault();
                    if (UsuariosxEmpresa == null)
                    {
                        UsuariosxEmpresa newUsuarioxEmpresa = new UsuariosxEmpresa();
                        newUsuarioxEmpresa.IdEmpresa = empresa.IdEmpresa;
                        newUsuarioxEmpresa.IdUsuario = IdUsuario;
                        newUsuarioxEmpresa.Activo = true;
                        newUsuarioxEmpresa.FechaCreacion = DateTime.Now;
                        newUsuarioxEmpresa.UsuarioCreacion = "SYSTEM";
                        _context.UsuariosxEmpresas.Add(newUsuarioxEmpresa);
                        _context.SaveChanges();
                    }


                }
                var ExistTDF = _context.TipoDocumentos.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Nombre == "Orden de facturación").FirstOrDefault();
                if (ExistTDF == null)
                {
                    TipoDocumento newTipoDoc = new TipoDocumento();
                    newTipoDoc.Codigo = "001";
                    newTipoDoc.Nombre = "Orden de facturación";
                    newTipoDoc.IdEmpresa = empresa.IdEmpresa;
                    newTipoDoc.SecuenciaDocumento = 1;
                    newTipoDoc.DocumentoSri = false;
                    newTipoDoc.Activo = true;
                    newTipoDoc.FechaCreacion = DateTime.Now;
                    newTipoDoc.UsuarioCreacion = "SYSTEM";
                    _context.TipoDocumentos.Add(newTipoDoc);
                    _context.SaveChanges();
                }



                // The plan is matched only by the owner's user id, so a user with plans for
                // several companies gets the first one found.
                var planUsuario = _context.PlanesxUsuarios.FirstOrDefault(C => C.Activo && C.IdUsuario == empresa.IdUsuario);

                // With no active plan, a positive IdTipoPlan inserts one whose price comes from
                // TipoPlanes and which runs DuracionMeses months from FechaInicioPlan. For
                // example, a six-month plan starting on the 15th ends on the 15th six months
                // later. Without a plan id, nothing is created.
                if (planUsuario == null)
                {
                    if (modelo.IdTipoPlan > 0 && modelo.IdTipoPlan != null)
                    {


                        PlanesxUsuarios planxUsuario = new PlanesxUsuarios();
                        // An unknown plan id leaves tipoPlan null, and reading Valor throws into
                        // the failure response.
                        var tipoPlan = _context.TipoPlanes.FirstOrDefault(c => c.IdTipoPlan == modelo.IdTipoPlan);
                        planxUsuario.IdTipoPlan = modelo.IdTipoPlan.Value;
                        planxUsuario.IdUsuario = empresa.IdUsuario;
                        planxUsuario.Valor = tipoPlan.Valor;
                        planxUsuario.VigenciaPlan = tipoPlan.DuracionMeses;
                        planxUsuario.FechaInicialPlan = modelo.FechaInicioPlan;
                        planxUsuario.FechaFinalPlan = modelo.FechaInicioPlan.AddMonths(tipoPlan.DuracionMeses);
                        planxUsuario.CantidadDocumentosEmitidos = 0;
                        planxUsuario.IdEmpresa = empresa.IdEmpresa;
                        planxUsuario.Activo = true;
                        planxUsuario.FechaCreacion = DateTime.Now;
                        planxUsuario.UsuarioCreacion = "SYSTEM";
                        _context.PlanesxUsuarios.Add(planxUsuario);
                        _context.SaveChanges();

                    }
                }
               
               
                // With an existing plan, the plan type, duration and dates are replaced in place
                // and the row is kept active. Valor and CantidadDocumentosEmitidos keep their old
                // values. planUsuario is the value read before the insert above, so a plan
                // inserted in this same call is not updated here as well.
                if ( planUsuario != null)
                {
                    if (modelo.IdTipoPlan > 0 && modelo.IdTipoPlan != null)
                    {
                        var tipoPlan = _context.TipoPlanes.FirstOrDefault(c => c.IdTipoPlan == modelo.IdTipoPlan);
                        planUsuario.IdTipoPlan = modelo.IdTipoPlan.Value;
                        planUsuario.VigenciaPlan = tipoPlan.DuracionMeses;
                        planUsuario.FechaInicialPlan = modelo.FechaInicioPlan;
                        planUsuario.FechaFinalPlan = modelo.FechaInicioPlan.AddMonths(tipoPlan.DuracionMeses);
                        planUsuario.IdEmpresa = empresa.IdEmpresa;
                        planUsuario.Activo = true;
                        planUsuario.FechaModificacion = DateTime.Now;
                        planUsuario.UsuarioModificacion = "SYSTEM";
                        _context.SaveChanges();


                    }
                }

                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Reports which identifying values are already taken. Correo, RazonSocial and Ruc are each
        /// compared by equality with the company of every UsuariosxEmpresas row, active or not.
        /// Returns the labels of the matches, or an empty list when nothing matches. Companies with
        /// no link row are not checked.
        /// </summary>
        public List<string> ValidarDatosNuevoUsuario(UsuarioExternoViewModel modelo)
        {
            List<string> listaParamExisten = new List<string>();
            var empresaUsuarioEmail = _context.UsuariosxEmpresas.Any(x=>x.Empresa.Correo == modelo.Correo);
            var empresaUsuarioRazonSocial = _context.UsuariosxEmpresas.Any(x => x.Empresa.RazonSocial == modelo.RazonSocial);
            var empresaUsuario= _context.UsuariosxEmpresas.Any(x => x.Empresa.Ruc == modelo.Ruc);
            if (empresaUsuarioEmail)
            {
                listaParamExisten.Add("Correo");
            }
            if (empresaUsuarioRazonSocial)
            {
                listaParamExisten.Add("Razon social");
            }
            if (empresaUsuario)
            {
                listaParamExisten.Add("RUC");
            }

            return listaParamExisten;
        }




        /// <summary>
        /// Lists the active establishments of the company the caller is linked to. There is no try
        /// block: a caller without an active link makes the company query throw to the caller.
        /// </summary>
        public ListarEstablecimientoViewModel ListarEstablecimiento()
        {
            var listarEstablecimiento = new ListarEstablecimientoViewModel();
            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var UsuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            var empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuariosxEmpresa.IdEmpresa).FirstOrDefault();

            var listaEstablecimientos = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa==empresa.IdEmpresa).ToList();
            if (listaEstablecimientos != null)
            {
                // IdPersona receives the establishment's IdUsuario, and both NombrePersona and
                // NombreEmpresa receive the company's RazonSocial. CargarEstablecimiento fills the
                // same two names from NombreComercial instead.
                listarEstablecimiento.Establecimiento = listaEstablecimientos.Select(c => new ItemEstablecimientoViewModel()
                {
                    Ruc = c.Empresa.Ruc,
                    RazonSocial = c.Empresa.RazonSocial,
                    IdEstablecimiento = c.IdEstablecimiento,
                    Nombre = c.Nombre,
                    Codigo = c.Codigo,
                    IdPersona = c.IdUsuario,
                    NombrePersona = c.Empresa?.RazonSocial,
                    IdEmpresa = c.IdEmpresa,
                    NombreEmpresa = c.Empresa?.RazonSocial,
                    Direccion = c.Direccion,

                }).ToList();
            }

            return listarEstablecimiento;
        }
        /// <summary>
        /// Creates an establishment for the company owned by the caller unless an active one with
        /// the same code already exists. An uploaded logo can be stored in a folder per company and
        /// per code under path. A repeated code returns the duplicate message, and any exception,
        /// including an invalid code, returns a failure response.
        /// </summary>
        public ModeloBaseRespuesta RegistraEstablecimiento(ItemEstablecimientoViewModel modelo, string path)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                // Codes are unique only among the active establishments of one company, so a
                // soft-deleted code can be registered again.
                var ExisteEstablecimiento = _context.Establecimientos
                    .Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Codigo == modelo.Codigo)
                    .FirstOrDefault();
                if (ExisteEstablecimiento == null)
                {
                    var registroEstablecimiento = new Establecimiento();
                    if (modelo.ArchivoLogo != null)
                    {
                        // carpetaEmpresa is the absolute company folder with a trailing separator.
                        // It is the prefix the establishment folder must start with.
                        var carpetaEmpresa = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, empresa.Ruc.Trim())) + System.IO.Path.DirectorySeparatorChar;
                        path = System.IO.Path.Combine(path, empresa.Ruc.Trim(), modelo.Codigo);
                        // The resolved target must stay inside the company folder. With Ruc R,
                        // code 001 resolves to root\R\001\ and passes. Code ..\R2 resolves to
                        // root\R2\ and fails, because the trailing separator keeps R2 from
                        // matching the prefix R. Code ..\..\x leaves the tree and fails too. A
                        // failure throws ArgumentException, which becomes the failure response.
                        if (!(System.IO.Path.GetFullPath(path) + System.IO.Path.DirectorySeparatorChar).StartsWith(carpetaEmpresa, StringComparison.Ordinal)) throw new ArgumentException("Código de establecimiento no válido: " + modelo.Codigo);

                        if (!System.IO.Directory.Exists(path))
                        {
                            System.IO.Directory.CreateDirectory(path);
                        }
                        //eliminando cualquier otro archivo que contenga la carpeta
                        System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                        // Clears every file in the establishment folder first, so a new logo with
                        // a different extension does not sit beside the old one. Only files are
                        // removed, not subfolders.
                        foreach (System.IO.FileInfo file in dir.GetFiles())
                        {
                            file.Delete();
                        }
                        //guarda el logo en la carpeta
                        modelo.ArchivoLogo.SaveAs(Path.Combine(path, "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName)));
                        // Flushes pending context changes. The new establishment has not been
                        // added to the context yet, so it is not part of that save.
                        GuardarRutaImagenEs(modelo);
                        modelo.NombreImagen = "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName);
                        // RutaLogo keeps the file-system path of the saved logo. RutaWebLogo is a
                        // public address built from the trimmed Ruc, the trimmed code and the file
                        // name.
                        modelo.RutaLogo = System.IO.Path.Combine(path, modelo.NombreImagen);
                        registroEstablecimiento.RutaWebLogo = "https://app.portal.example/LogosEstablecimientos/" + empresa.Ruc.Trim() + "/" + modelo.Codigo.Trim() + "/" + modelo.NombreImagen;


                    }
                    registroEstablecimiento.IdEmpresa = empresa.IdEmpresa;
                    registroEstablecimiento.Nombre = modelo.Nombre;
                    registroEstablecimiento.Codigo = modelo.Codigo;
                    registroEstablecimiento.Direccion = modelo.Direccion;
                    registroEstablecimiento.IdUsuario = IdUsuario;
                    // Without an upload, RutaLogo is whatever the posted model carried.
                    registroEstablecimiento.RutaLogo = modelo.RutaLogo;
                    registroEstablecimiento.Activo = true;
                    registroEstablecimiento.FechaCreacion = DateTime.Now;
                    registroEstablecimiento.UsuarioCreacion = "SYSTEM";
                    _context.Establecimientos.Add(registroEstablecimiento);
                    _context.SaveChanges();
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "El establecimiento ya se encuentra registrado" };
                }

            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message };
            }
        }
        /// <summary>
        /// Same steps as RegistraEstablecimiento, but returns the entity: the new one after saving,
        /// or the existing active establishment with that code, unchanged, when the code is taken.
        /// In that case an uploaded logo is ignored. Any exception returns null.
        /// </summary>
        public Establecimiento RegistraEstablecimientov2(ItemEstablecimientoViewModel modelo, string path)
        {
            try
            {
                var registroEstablecimiento = new Establecimiento();
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var ExisteEstablecimiento = _context.Establecimientos
                    .Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Codigo == modelo.Codigo)
                    .FirstOrDefault();
                if (ExisteEstablecimiento == null)
                {

                    if (modelo.ArchivoLogo != null)
                    {
                        var carpetaEmpresa = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, empresa.Ruc.Trim())) + System.IO.Path.DirectorySeparatorChar;
                        path = System.IO.Path.Combine(path, empresa.Ruc.Trim(), modelo.Codigo);
                        if (!(System.IO.Path.GetFullPath(path) + System.IO.Path.DirectorySeparatorChar).StartsWith(carpetaEmpresa, StringComparison.Ordinal)) throw new ArgumentException("Código de establecimiento no válido: " + modelo.Codigo);

                        if (!System.IO.Directory.Exists(path))
                        {
                            System.IO.Directory.CreateDirectory(path);
                        }
                        //eliminando cualquier otro archivo que contenga la carpeta
                        System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                        foreach (System.IO.FileInfo file in dir.GetFiles())
                        {
                            file.Delete();
                        }
                        //guarda el logo en la carpeta
                        modelo.ArchivoLogo.SaveAs(Path.Combine(path, "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName)));
                        GuardarRutaImagenEs(modelo);
                        modelo.NombreImagen = "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName);
                        modelo.RutaLogo = System.IO.Path.Combine(path, modelo.NombreImagen);
                        registroEstablecimiento.RutaWebLogo = "https://app.portal.example/LogosEstablecimientos/" + empresa.Ruc.Trim() + "/" + modelo.Codigo.Trim() + "/" + modelo.NombreImagen;


                    }
                    registroEstablecimiento.IdEmpresa = empresa.IdEmpresa;
                    registroEstablecimiento.Nombre = modelo.Nombre;
                    registroEstablecimiento.Codigo = modelo.Codigo;
                    registroEstablecimiento.Direccion = modelo.Direccion;
                    registroEstablecimiento.IdUsuario = IdUsuario;
                    registroEstablecimiento.RutaLogo = modelo.RutaLogo;
                    registroEstablecimiento.Activo = true;
                    registroEstablecimiento.FechaCreacion = DateTime.Now;
                    registroEstablecimiento.UsuarioCreacion = "SYSTEM";
                    _context.Establecimientos.Add(registroEstablecimiento);
                    _context.SaveChanges();
                    return registroEstablecimiento;
                }
                else
                {
                    return ExisteEstablecimiento;
                }

            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Replaces the logo of an establishment of the caller's company, chosen by id whether it
        /// is active or not. The folder code always comes from the stored row and overrides
        /// modelo.Codigo. Unlike the other logo paths, RutaLogo here stores only the file name,
        /// such as logo.png. Returns the entity, or null if the establishment is missing or
        /// anything throws.
        /// </summary>
        public Establecimiento RegistraEstablecimientoforImagen(ItemEstablecimientoViewModel modelo, string path)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var registroEstablecimiento = _context.Establecimientos.Where(c => c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdEmpresa == empresa.IdEmpresa).FirstOrDefault();
                modelo.Codigo = registroEstablecimiento.Codigo;
                if (modelo.ArchivoLogo != null)
                {
                    var carpetaEmpresa = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, empresa.Ruc.Trim())) + System.IO.Path.DirectorySeparatorChar;
                    path = System.IO.Path.Combine(path, empresa.Ruc.Trim(), modelo.Codigo??"");
                    if (!(System.IO.Path.GetFullPath(path) + System.IO.Path.DirectorySeparatorChar).StartsWith(carpetaEmpresa, StringComparison.Ordinal)) throw new ArgumentException("Código de establecimiento no válido: " + modelo.Codigo);
                    if (!System.IO.Directory.Exists(path)) { System.IO.Directory.CreateDirectory(path); }
                    //eliminando cualquier otro archivo que contenga la carpeta
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                    foreach (System.IO.FileInfo file in dir.GetFiles()) { file.Delete(); }
                    //guarda el logo en la carpeta
                    modelo.ArchivoLogo.SaveAs(Path.Combine(path, "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName)));
                    GuardarRutaImagenEs(modelo);
                    modelo.NombreImagen = "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName);
                    modelo.RutaLogo = System.IO.Path.Combine(path, modelo.NombreImagen);
                    registroEstablecimiento.RutaWebLogo = "https://app.portal.example/LogosEstablecimientos/" + empresa.Ruc.Trim() + "/" + modelo.Codigo.Trim() + "/" + modelo.NombreImagen;
                    registroEstablecimiento.RutaLogo = modelo.NombreImagen; 
                }
                // Saves even without an upload, which also flushes any other pending changes on
                // the context.
                _context.SaveChanges();
                return registroEstablecimiento;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Loads one active establishment of the company owned by the caller into the edit model.
        /// There is no try block: an unknown id, or a caller without a company, throws to the
        /// caller.
        /// </summary>
        public ItemEstablecimientoViewModel CargarEstablecimiento(long IdEstablecimiento)
        {

            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

            var QueryEstablecimiento = _context.Establecimientos.Where(c => c.Activo == true && c.IdEstablecimiento == IdEstablecimiento && c.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault();
            var modeloEstablecimiento = new ItemEstablecimientoViewModel();
            var RutaLogoCompleta = "";
            if (QueryEstablecimiento.RutaLogo != null)
            {
                // Backslashes become forward slashes, so a stored root\R\001\logo.png comes back
                // as root/R/001/logo.png. A bare logo.png stored by
                // RegistraEstablecimientoforImagen comes back unchanged.
                RutaLogoCompleta = QueryEstablecimiento.RutaLogo.Replace("\\", "/");
            }
            modeloEstablecimiento.Ruc = QueryEstablecimiento.Empresa.Ruc;
            modeloEstablecimiento.RazonSocial = QueryEstablecimiento.Empresa.RazonSocial;
            modeloEstablecimiento.IdEstablecimiento = QueryEstablecimiento.IdEstablecimiento;
            modeloEstablecimiento.Nombre = QueryEstablecimiento.Nombre;
            modeloEstablecimiento.Codigo = QueryEstablecimiento.Codigo;
            modeloEstablecimiento.IdPersona = QueryEstablecimiento.IdUsuario;
            modeloEstablecimiento.NombrePersona = QueryEstablecimiento.Empresa?.NombreComercial;
            modeloEstablecimiento.IdEmpresa = QueryEstablecimiento.IdEmpresa;
            modeloEstablecimiento.NombreEmpresa = QueryEstablecimiento.Empresa?.NombreComercial;
            modeloEstablecimiento.Direccion = QueryEstablecimiento.Direccion;
            modeloEstablecimiento.RutaLogo = RutaLogoCompleta;
            modeloEstablecimiento.RutaWebLogo = QueryEstablecimiento.RutaWebLogo;
            return modeloEstablecimiento;
        }

        /// <summary>
        /// Updates the name, code, address and, optionally, the logo of an establishment of the
        /// caller's company. The establishment is found by id even when soft-deleted, and saving
        /// sets Activo back to true. The logo folder uses the posted code, so changing the code and
        /// uploading in the same call writes into the new code's folder, and the old folder's files
        /// stay where they are.
        /// </summary>
        public ModeloBaseRespuesta EditarEstablecimiento(ItemEstablecimientoViewModel modelo, string path)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                // An id that is not in the caller's company leaves EstablecimientoEditar null, and
                // the property writes below throw into the failure response.
                var EstablecimientoEditar = _context.Establecimientos.Where(c => c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdEmpresa == empresa.IdEmpresa).FirstOrDefault();
                if (modelo.ArchivoLogo != null)
                {
                    var carpetaEmpresa = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, empresa.Ruc.Trim())) + System.IO.Path.DirectorySeparatorChar;
                    path = System.IO.Path.Combine(path, empresa.Ruc.Trim(), modelo.Codigo);
                    if (!(System.IO.Path.GetFullPath(path) + System.IO.Path.DirectorySeparatorChar).StartsWith(carpetaEmpresa, StringComparison.Ordinal)) throw new ArgumentException("Código de establecimiento no válido: " + modelo.Codigo);

                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    //eliminando cualquier otro archivo que contenga la carpeta
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                    foreach (System.IO.FileInfo file in dir.GetFiles())
                    {
                        file.Delete();
                    }
                    //guarda el logo en la carpeta
                    modelo.ArchivoLogo.SaveAs(Path.Combine(path, "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName)));
                    GuardarRutaImagenEs(modelo);
                    modelo.NombreImagen = "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName);
                    modelo.RutaLogo = System.IO.Path.Combine(path, modelo.NombreImagen);
                    EstablecimientoEditar.RutaWebLogo = "https://app.portal.example/LogosEstablecimientos/" + empresa.Ruc.Trim() + "/" + modelo.Codigo.Trim() + "/" + modelo.NombreImagen;


                }
                EstablecimientoEditar.IdEmpresa = empresa.IdEmpresa;
                EstablecimientoEditar.Nombre = modelo.Nombre;
                EstablecimientoEditar.Codigo = modelo.Codigo;
                EstablecimientoEditar.Direccion = modelo.Direccion;
                // The editing user becomes the establishment's IdUsuario.
                EstablecimientoEditar.IdUsuario = IdUsuario;
                // RutaLogo is replaced only when the model carries one, so a null keeps the stored
                // path.
                if (modelo.RutaLogo != null)
                {
                    EstablecimientoEditar.RutaLogo = modelo.RutaLogo;
                }

                EstablecimientoEditar.Activo = true;
                EstablecimientoEditar.FechaModificacion = DateTime.Now;
                EstablecimientoEditar.UsuarioModificacion = "SYSTEM";
                _context.SaveChanges();
                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Soft-deletes one active establishment of the caller's company and stamps the deletion
        /// date and user. Its points of sale are not touched. A missing establishment or company
        /// throws and returns the failure response.
        /// </summary>
        public ModeloBaseRespuesta EliminarEstablecimiento(long IdEstablecimiento)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();

                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var Establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEstablecimiento == IdEstablecimiento && c.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault();
                Establecimiento.Activo = false;
                Establecimiento.FechaEliminacion = DateTime.Now;
                Establecimiento.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();

                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }

        /// <summary>
        /// Lists the active points of sale of the company the caller is linked to, each with its
        /// establishment's code and name, or empty strings when it has none. There is no try block,
        /// so a caller without an active link throws.
        /// </summary>
        public ListarPuntoVentaViewModel ListarPuntoVenta()
        {
            var listarPuntoVenta = new ListarPuntoVentaViewModel();
            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var UsuarioxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            var empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa).FirstOrDefault();

            var listaPuntosVenta = _context.PuntoVentas.Where(c => c.Activo == true && c.IdEmpresa == empresa.IdEmpresa).ToList();
            if (listaPuntosVenta != null)
            {
                listarPuntoVenta.PuntosVenta = listaPuntosVenta.Select(c => new ItemPuntoVentaViewModel()
                {
                    IdPuntoVenta = c.IdPuntoVenta,
                    IdEstablecimiento = c.IdEstablecimiento,
                    NombrePv = c.Nombre,
                    CodigoPv = c.Codigo,
                    NombreEstablecimiento=c.Establecimiento?.Nombre ?? "",
                    CodigoEstablecimiento=c.Establecimiento?.Codigo ?? "",

                    

                }).ToList();
            }

            return listarPuntoVenta;
        }

        /// <summary>
        /// Creates a point of sale unless an active one with the same code already exists in the
        /// same establishment of the caller's company. Example: code 001 may exist once under each
        /// establishment, but a second 001 under the same establishment returns the duplicate
        /// message.
        /// </summary>
        public ModeloBaseRespuesta RegistraPruntoVenta(ItemPuntoVentaViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var ExisteEmision = _context.PuntoVentas
                    .Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa && c.Codigo == modelo.CodigoPv && c.IdEstablecimiento==modelo.IdEstablecimiento)
                    .FirstOrDefault();
                if (ExisteEmision == null)
                {
                    var registroPuntoVenta = new PuntoVenta();



                    registroPuntoVenta.IdEmpresa = empresa.IdEmpresa;
                    registroPuntoVenta.Nombre = modelo.NombrePv;
                    registroPuntoVenta.Codigo = modelo.CodigoPv;
                    registroPuntoVenta.IdEstablecimiento = modelo.IdEstablecimiento;
                    registroPuntoVenta.IdUsuario = IdUsuario;
                    registroPuntoVenta.Activo = true;
                    registroPuntoVenta.FechaCreacion = DateTime.Now;
                    registroPuntoVenta.UsuarioCreacion = "SYSTEM";
                    _context.PuntoVentas.Add(registroPuntoVenta);
                    _context.SaveChanges();
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "El punto de emisión ya se encuentra registrado" };
                }

            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Loads one active point of sale of the caller's company. An unknown id throws to the
        /// caller, since there is no try block. The establishment's name and code are not filled in
        /// here.
        /// </summary>
        public ItemPuntoVentaViewModel CargarPuntoVenta(long IdPuntoVenta)
        {

            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

            var QueryPuntoVenta = _context.PuntoVentas.Where(c => c.Activo == true && c.IdPuntoVenta == IdPuntoVenta && c.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault();
            var modeloPuntoVenta = new ItemPuntoVentaViewModel();

            modeloPuntoVenta.Ruc = QueryPuntoVenta.Empresa.Ruc;
            modeloPuntoVenta.RazonSocial = QueryPuntoVenta.Empresa.RazonSocial;
            modeloPuntoVenta.IdPuntoVenta = QueryPuntoVenta.IdPuntoVenta;
            modeloPuntoVenta.IdEstablecimiento = QueryPuntoVenta.IdEstablecimiento;
            modeloPuntoVenta.NombrePv = QueryPuntoVenta.Nombre;
            modeloPuntoVenta.CodigoPv = QueryPuntoVenta.Codigo;
            return modeloPuntoVenta;
        }
        /// <summary>
        /// Returns the company id of the caller's first active UsuariosxEmpresas link, without
        /// checking that the company itself is active. A caller with no link gets a
        /// NullReferenceException.
        /// </summary>
        public long RetornarEmprsa()
        {

            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaUsuario1 = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();


            return empresaUsuario1.IdEmpresa;
        }
        /// <summary>
        /// Updates the name and code of a point of sale of the caller's company, found by id even
        /// when soft-deleted, and marks it active again. Its establishment is not changed. A
        /// missing point of sale throws into the failure response.
        /// </summary>
        public ModeloBaseRespuesta EditarPuntoVenta(ItemPuntoVentaViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var puntoVenta = _context.PuntoVentas.Where(c => c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEmpresa == empresa.IdEmpresa).FirstOrDefault();


                puntoVenta.IdEmpresa = empresa.IdEmpresa;
                puntoVenta.Nombre = modelo.NombrePv;
                puntoVenta.Codigo = modelo.CodigoPv;
                puntoVenta.Activo = true;
                puntoVenta.FechaModificacion = DateTime.Now;
                puntoVenta.UsuarioModificacion = "SYSTEM";
                _context.SaveChanges();
                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }
        /// <summary>
        /// Soft-deletes one active point of sale of the caller's company and stamps the deletion
        /// date and user. A missing point of sale throws into the failure response.
        /// </summary>
        public ModeloBaseRespuesta EliminarPuntoVenta(long IdPuntoVenta)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                var empresaUsuario = _context.Empresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var QueryPuntoVenta = _context.PuntoVentas.Where(c => c.Activo && c.IdPuntoVenta == IdPuntoVenta && c.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault();

                QueryPuntoVenta.Activo = false;
                QueryPuntoVenta.FechaEliminacion = DateTime.Now;
                QueryPuntoVenta.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();

                return new ModeloBaseRespuesta();
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = e.Message};
            }
        }





    }
}
