using AgricolaData.Entities;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Claims;
using System.Web;

namespace Jalvotec.Logic.Tests
{
    // Each test gets a new database file (the Context lays the schema on it) with one company and its user,
    // signed in on HttpContext.Current as the web application does.
    public abstract class BaseDatosPrueba
    {
        /// <summary>
        /// The user every test signs in as and owns the test company; IdUsuario + 1 and other ids
        /// stand for users with no company link.
        /// </summary>
        protected const long IdUsuario = 1;
        protected readonly Empresa Empresa;

        protected BaseDatosPrueba()
        {
            // Clients of the previous test may still hold their connection (the web application never disposes them):
            // close them before the file goes, so none of them removes the new database's write-ahead log when it closes.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.Delete(ConfigurationManager.AppSettings["BaseDatos"]);
            using (var context = new ApoloData.Context())
            {
                // The first SaveChanges gives Empresa.IdEmpresa its value, and the link added next
                // needs it, so the two saves cannot be merged.
                Empresa = context.Empresas.Add(new Empresa { Activo = true, IdUsuario = IdUsuario, Ruc = "1790000000001", RazonSocial = "EMPRESA DE PRUEBAS S.A.", NombreComercial = "Pruebas", Direccion = "Quito", Correo = "empresa@empresa.ec", NumDecimales = 2, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                context.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdUsuario = IdUsuario, IdEmpresa = Empresa.IdEmpresa, TodosEstablecimientos = true, FechaCreacion = DateTime.Now });
                context.SaveChanges();
            }
            // Under Mono, System.Web takes over ConfigurationManager once HttpRuntime starts, and that one does not read this
            // assembly's .config: the host keeps the one it had, as the web application reads its own Web.config.
            var sistemaConfiguracion = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // This is read before the HttpContext is built, because building it is what swaps the
            // configuration system; it is put back afterwards.
            var configuracion = sistemaConfiguracion.GetValue(null);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // NameIdentifier carries the user id as text ("1"). Name is the login that later
            // appears as UsuarioCreacion and UsuarioEliminacion.
            HttpContext.Current.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, IdUsuario.ToString()), new Claim(ClaimTypes.Name, "usuario@empresa.ec") }, "Forms"));
            sistemaConfiguracion.SetValue(null, configuracion);
        }
    }
}
