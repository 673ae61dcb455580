using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Base.Infraestructure.Data.Security.ViewModels;
using Jalvotec.Logic.Usuarios;
using Jalvotec.Models.General.ConfiguracionUsuarioViewModels;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class ConfiguracionesUsuariosClientTests : BaseDatosPrueba
    {
        private readonly string carpetaLogos = Path.Combine(Path.GetTempPath(), "logos-" + Guid.NewGuid().ToString("N"));

        private static T Leer<T>(Func<ApoloData.Context, T> consulta)
        {
            using (var context = new ApoloData.Context()) return consulta(context);
        }

        private static void Guardar(Action<ApoloData.Context> cambio)
        {
            using (var context = new ApoloData.Context()) { cambio(context); context.SaveChanges(); }
        }

        private static Empresa OtraEmpresa(long idUsuario, DateTime creada)
        {
            var empresa = new Empresa { Activo = true, IdUsuario = idUsuario, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", Correo = "otra@empresa.ec", NumDecimales = 2, FechaCreacion = creada };
            Guardar(c => c.Empresas.Add(empresa));
            return empresa;
        }

        private static PerfilUsuarioViewModel Perfil() => new PerfilUsuarioViewModel
        {
            Ruc = "0990000000001", RazonSocial = "NUEVA S.A.", NombreComercial = "Nueva", Ciudad = "Guayaquil", Correo = "nueva@empresa.ec",
            DireccionDomiciaria = "Av. 9 de Octubre", NumeroEstablecimientos = "001", NumeroPuntoEmision = "001", IdActividadEconomica = 2
        };

        [Fact]
        public void GetIdUsuarioYRetornarEmprsa_DelUsuarioConectado()
        {
            Assert.Equal(IdUsuario, new ConfiguracionesUsuariosClient().GetIdUsuario());
            Assert.Equal(Empresa.IdEmpresa, new ConfiguracionesUsuariosClient().RetornarEmprsa());
        }

        [Fact]
        public void CargarDatosClientes_FiltraPorFechasYEmpresa()
        {
            var otra = OtraEmpresa(2, DateTime.Now.AddDays(-10));

            var todas = new ConfiguracionesUsuariosClient().CargarDatosClientes(null, null).Empresas;
            var recientes = new ConfiguracionesUsuariosClient().CargarDatosClientes(DateTime.Today.AddDays(-1), DateTime.Today).Empresas;
            var una = new ConfiguracionesUsuariosClient().CargarDatosClientes(null, null, otra.IdEmpresa).Empresas;

            Assert.Equal(new long?[] { Empresa.IdEmpresa, otra.IdEmpresa }, todas.Select(e => e.IdEmpresa));
            Assert.Equal(Empresa.Ruc, recientes.Single().Ruc);
            Assert.Equal("OTRA S.A.", una.Single().RazonSocial);
        }

        [Fact]
        public void CargarDatosEmpresa_DevuelveLaEmpresaDelUsuario()
        {
            var perfil = new ConfiguracionesUsuariosClient().CargarDatosEmpresa();

            Assert.Equal(Empresa.Ruc, perfil.Ruc);
            Assert.Equal(2, perfil.NumDecimales);
            Assert.False(perfil.EsContribuyenteRimpe);
        }

        [Fact]
        public void CargarDatosEmpresaMasUsuario_DevuelveEmpresaYUsuario()
        {
            var perfil = new ConfiguracionesUsuariosClient().CargarDatosEmpresaMasUsuario(Empresa.IdEmpresa, IdUsuario);

            Assert.Equal(Empresa.IdEmpresa, perfil.IdEmpresa);
            Assert.Equal("Pruebas", perfil.NombreComercial);
        }

        [Fact]
        public void CargarDatosUsuarioEmpresa_IncluyeRegimenYPlan()
        {
            Guardar(c =>
            {
                c.Empresas.Find(Empresa.IdEmpresa).IdRegimen = 1;
                c.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdUsuario = IdUsuario, IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 3, FechaInicialPlan = new DateTime(2026, 1, 1), FechaFinalPlan = new DateTime(2027, 1, 1), FechaCreacion = DateTime.Now });
            });

            var perfil = new ConfiguracionesUsuariosClient().CargarDatosUsuarioEmpresa(IdUsuario);

            Assert.True(perfil.EsContribuyenteGeneral);
            Assert.Equal(3, perfil.IdTipoPlan);
            Assert.Equal(new DateTime(2027, 1, 1), perfil.FechaFinalPlan);
        }

        [Fact]
        public void CargarCatalogosPerfil_DevuelveLosCatalogos()
        {
            var catalogos = new ConfiguracionesUsuariosClient().CargarCatalogosPerfil(IdUsuario);

            Assert.Equal(3, catalogos.Profesiones.Count);
            Assert.Equal("Negocio Popular", catalogos.TiposContribuyenteRimpe[1].Descripcion);
            Assert.Equal("Natural", catalogos.TiposPersona[0].Nombre);
            Assert.Equal(2, catalogos.TiposExportador.Count);
            Assert.Equal(new[] { 0, 2, 4, 6 }, catalogos.NumeroDecimales.Select(n => n.NumDecimales));
        }

        [Fact]
        public void CargarDatosRenovacionPlanEmpresa_DevuelveLaEmpresa()
        {
            Assert.Equal(Empresa.Ruc, new ConfiguracionesUsuariosClient().CargarDatosRenovacionPlanEmpresa(Empresa.IdEmpresa).Ruc);
        }

        [Fact]
        public void GuardarRenovacionPlanEmpresa_ReemplazaElPlan()
        {
            Guardar(c => c.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdUsuario = IdUsuario, IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 1, FechaCreacion = DateTime.Now }));
            var modelo = new PerfilUsuarioRenovarPlanViewModel { IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 3, FechaInicioPlan = new DateTime(2026, 1, 1) };

            var respuesta = new ConfiguracionesUsuariosClient().GuardarRenovacionPlanEmpresa(modelo, IdUsuario);

            Assert.Equal("Se renovó correctamente el plan.", respuesta.Mensaje);
            var plan = Leer(c => c.PlanesxUsuarios.Single(p => p.Activo));
            Assert.Equal(new DateTime(2027, 1, 1), plan.FechaFinalPlan);
            Assert.Equal(100m, plan.Valor);
        }

        [Theory]
        [InlineData(true, false, false, null, false, 1L, null)]
        [InlineData(false, true, false, null, false, 3L, null)]
        [InlineData(false, false, true, 2L, false, 2L, 2L)]
        [InlineData(false, false, true, null, false, null, null)]
        [InlineData(false, false, false, null, true, 4L, null)]
        public void EditarMiEmpresa_EligeElRegimenSegunElContribuyente(bool general, bool especial, bool rimpe, long? idRimpe, bool simplificado, long? regimen, long? tipoRimpe)
        {
            var modelo = Perfil();
            modelo.EsContribuyenteGeneral = general; modelo.EsContribuyenteEspecial = especial; modelo.EsContribuyenteRimpe = rimpe;
            modelo.IdTipoContribuyenteRimpe = idRimpe; modelo.EsContribuyenteSimplificadoSociedades = simplificado;

            var respuesta = new ConfiguracionesUsuariosClient().EditarMiEmpresa(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var empresa = Leer(c => c.Empresas.Find(Empresa.IdEmpresa));
            Assert.Equal("Nueva", empresa.NombreComercial);
            Assert.Equal(regimen, empresa.IdRegimen);
            Assert.Equal(tipoRimpe, empresa.IdTipoContribuyenteRimpe);
        }

        [Fact]
        public void EditarPerfil_ActualizaLaEmpresa()
        {
            var modelo = new PerfilUsuarioModel { IdUsuario = IdUsuario, Ruc = Empresa.Ruc, RazonSocial = "EMPRESA EDITADA S.A.", EsContribuyenteRimpe = true, IdTipoContribuyenteRimpe = 1 };

            Assert.True(new ConfiguracionesUsuariosClient().EditarPerfil(modelo).Exitoso);

            var empresa = Leer(c => c.Empresas.Find(Empresa.IdEmpresa));
            Assert.Equal("EMPRESA EDITADA S.A.", empresa.RazonSocial);
            Assert.Equal(1, empresa.IdTipoContribuyenteRimpe);
            Assert.Equal(2, empresa.NumDecimales);
        }

        [Fact]
        public void GuardarRutaImagen_GuardaLaRutaDelLogo()
        {
            var respuesta = new ConfiguracionesUsuariosClient().GuardarRutaImagen(new PerfilUsuarioViewModel { Ruc = Empresa.Ruc, ArchivoLogo = new LogoSubido() });

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal(Path.Combine(@"C:\PruebasFacturacion", "LogosEstablecimiento", Empresa.Ruc, "logo.png"), Leer(c => c.Empresas.Find(Empresa.IdEmpresa).RutaImagen));
        }

        [Fact]
        public void GuardarRutaImagenEs_Responde()
        {
            Assert.True(new ConfiguracionesUsuariosClient().GuardarRutaImagenEs(new ItemEstablecimientoViewModel()).Exitoso);
        }

        [Fact]
        public void CreaUsuarioEmpresa_UsuarioNuevo_CreaEmpresaConsumidorFinalYDocumentos()
        {
            var modelo = Perfil();
            modelo.EsContribuyenteRimpe = true; modelo.IdTipoContribuyenteRimpe = 2;

            var respuesta = new ConfiguracionesUsuariosClient().CreaUsuarioEmpresa(modelo, 2);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var empresa = Leer(c => c.Empresas.Single(e => e.IdUsuario == 2));
            Assert.Equal(2, empresa.IdRegimen);
            Assert.Equal(2, empresa.NumDecimales);
            Assert.True(Leer(c => c.UsuariosxEmpresas.Any(u => u.IdUsuario == 2 && u.IdEmpresa == empresa.IdEmpresa)));
            Assert.Equal("Consumidor Final", Leer(c => c.Personas.Single(p => p.IdEmpresa == empresa.IdEmpresa).RazonSocial));
            Assert.Equal(new[] { "Orden de facturación", "Factura" }, Leer(c => c.TipoDocumentos.Where(t => t.IdEmpresa == empresa.IdEmpresa).Select(t => t.Nombre).ToList()));
        }

        [Fact]
        public void CreaUsuarioEmpresa_UsuarioConEmpresa_LaActualiza()
        {
            var modelo = Perfil();
            modelo.EsContribuyenteEspecial = true; modelo.NumerodeResolucion = "123";

            new ConfiguracionesUsuariosClient().CreaUsuarioEmpresa(modelo, IdUsuario);

            var empresa = Leer(c => c.Empresas.Single());
            Assert.Equal("NUEVA S.A.", empresa.RazonSocial);
            Assert.Equal(3, empresa.IdRegimen);
            Assert.Equal("123", empresa.NumeroResolucion);
        }

        [Fact]
        public void CreaUsuarioEmpresaExterno_CreaEmpresaYDocumentos()
        {
            var modelo = new UsuarioExternoViewModel { Ruc = "0990000000001", RazonSocial = "EXTERNA S.A.", Correo = "externa@empresa.ec", IdTipoExportador = 1 };

            Assert.True(new ConfiguracionesUsuariosClient().CreaUsuarioEmpresaExterno(modelo, 3).Exitoso);

            var empresa = Leer(c => c.Empresas.Single(e => e.IdUsuario == 3));
            Assert.Equal(1, empresa.IdTipoExportador);
            Assert.Equal(2, Leer(c => c.TipoDocumentos.Count(t => t.IdEmpresa == empresa.IdEmpresa)));
        }

        [Theory]
        [InlineData("empresa@empresa.ec", "OTRA S.A.", "0990000000001", "Correo")]
        [InlineData("nueva@empresa.ec", "EMPRESA DE PRUEBAS S.A.", "0990000000001", "Razon social")]
        [InlineData("nueva@empresa.ec", "OTRA S.A.", "1790000000001", "RUC")]
        [InlineData("empresa@empresa.ec", "EMPRESA DE PRUEBAS S.A.", "1790000000001", "Correo,Razon social,RUC")]
        [InlineData("nueva@empresa.ec", "OTRA S.A.", "0990000000001", "")]
        public void ValidarDatosNuevoUsuario_NombraLosDatosYaRegistrados(string correo, string razonSocial, string ruc, string esperados)
        {
            var modelo = new UsuarioExternoViewModel { Correo = correo, RazonSocial = razonSocial, Ruc = ruc };

            Assert.Equal(esperados, string.Join(",", new ConfiguracionesUsuariosClient().ValidarDatosNuevoUsuario(modelo)));
        }

        [Fact]
        public void EditarUsuarioEmpresa_AsignaYLuegoCambiaElPlan()
        {
            new ConfiguracionesUsuariosClient().EditarUsuarioEmpresa(new PerfilUsuarioViewModel { IdTipoPlan = 1, FechaInicioPlan = new DateTime(2026, 1, 1) }, IdUsuario);
            var asignado = Leer(c => c.PlanesxUsuarios.Single());
            new ConfiguracionesUsuariosClient().EditarUsuarioEmpresa(new PerfilUsuarioViewModel { IdTipoPlan = 2, FechaInicioPlan = new DateTime(2026, 1, 1) }, IdUsuario);
            var cambiado = Leer(c => c.PlanesxUsuarios.Single());

            Assert.Equal(new DateTime(2026, 2, 1), asignado.FechaFinalPlan);
            Assert.Equal(new DateTime(2026, 7, 1), cambiado.FechaFinalPlan);
            Assert.True(Leer(c => c.TipoDocumentos.Any(t => t.IdEmpresa == Empresa.IdEmpresa && t.Nombre == "Orden de facturación")));
        }

        [Fact]
        public void Eliminar_DesactivaLaEmpresaDelUsuario()
        {
            var otra = OtraEmpresa(2, DateTime.Now);

            Assert.True(new ConfiguracionesUsuariosClient().Eliminar(2).Exitoso);
            Assert.False(Leer(c => c.Empresas.Find(otra.IdEmpresa).Activo));
        }

        [Fact]
        public void EliminarUser_DesactivaAlUsuarioDeLaEmpresa()
        {
            Guardar(c => c.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdUsuario = 2, IdEmpresa = Empresa.IdEmpresa, FechaCreacion = DateTime.Now }));

            Assert.True(new ConfiguracionesUsuariosClient().EliminarUser(2).Exitoso);
            Assert.False(Leer(c => c.UsuariosxEmpresas.Single(u => u.IdUsuario == 2).Activo));
        }

        [Fact]
        public void ListarEstablecimiento_ListaLosDeLaEmpresa()
        {
            DatosEmpresa.Establecimiento(Empresa.IdEmpresa);

            var establecimiento = new ConfiguracionesUsuariosClient().ListarEstablecimiento().Establecimiento.Single();

            Assert.Equal("001", establecimiento.Codigo);
            Assert.Equal(Empresa.RazonSocial, establecimiento.NombreEmpresa);
        }

        [Fact]
        public void RegistraEstablecimiento_GuardaElLogoDondeDiceElCodigo()
        {
            var modelo = new ItemEstablecimientoViewModel { Codigo = "002", Nombre = "Sucursal", Direccion = "Cuenca", ArchivoLogo = new LogoSubido() };

            var respuesta = new ConfiguracionesUsuariosClient().RegistraEstablecimiento(modelo, carpetaLogos);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var carpeta = Path.Combine(carpetaLogos, Empresa.Ruc, "002");
            Assert.True(File.Exists(carpeta + "\\logo.png"));
            var establecimiento = Leer(c => c.Establecimientos.Single());
            Assert.Equal(Path.Combine(carpeta, "logo.png"), establecimiento.RutaLogo);
            Assert.Equal("https://app.portal.example/LogosEstablecimientos/1790000000001/002/logo.png", establecimiento.RutaWebLogo);
        }

        [Fact]
        public void RegistraEstablecimientov2_DevuelveElNuevoOElExistente()
        {
            var modelo = new ItemEstablecimientoViewModel { Codigo = "002", Nombre = "Sucursal", Direccion = "Cuenca" };

            var nuevo = new ConfiguracionesUsuariosClient().RegistraEstablecimientov2(modelo, carpetaLogos);
            var existente = new ConfiguracionesUsuariosClient().RegistraEstablecimientov2(modelo, carpetaLogos);

            Assert.Equal(nuevo.IdEstablecimiento, existente.IdEstablecimiento);
            Assert.Equal("Sucursal", existente.Nombre);
        }

        [Fact]
        public void RegistraEstablecimientoforImagen_GuardaElLogoDelExistente()
        {
            var existente = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);

            var establecimiento = new ConfiguracionesUsuariosClient().RegistraEstablecimientoforImagen(new ItemEstablecimientoViewModel { IdEstablecimiento = existente.IdEstablecimiento, ArchivoLogo = new LogoSubido() }, carpetaLogos);

            Assert.Equal("logo.png", establecimiento.RutaLogo);
            Assert.True(File.Exists(Path.Combine(carpetaLogos, Empresa.Ruc, "001") + "\\logo.png"));
            Assert.Equal("logo.png", Leer(c => c.Establecimientos.Find(existente.IdEstablecimiento).RutaLogo));
        }

        [Fact]
        public void CargarEstablecimiento_DevuelveElEstablecimiento()
        {
            var existente = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            Guardar(c => c.Establecimientos.Find(existente.IdEstablecimiento).RutaLogo = @"logos\001\logo.png");

            var establecimiento = new ConfiguracionesUsuariosClient().CargarEstablecimiento(existente.IdEstablecimiento);

            Assert.Equal("Matriz 001", establecimiento.Nombre);
            Assert.Equal(Empresa.Ruc, establecimiento.Ruc);
            Assert.Equal("logos/001/logo.png", establecimiento.RutaLogo);
        }

        [Fact]
        public void EditarEstablecimiento_CambiaSusDatos()
        {
            var existente = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            var modelo = new ItemEstablecimientoViewModel { IdEstablecimiento = existente.IdEstablecimiento, Codigo = "003", Nombre = "Norte", Direccion = "Ibarra" };

            Assert.True(new ConfiguracionesUsuariosClient().EditarEstablecimiento(modelo, carpetaLogos).Exitoso);

            var establecimiento = Leer(c => c.Establecimientos.Find(existente.IdEstablecimiento));
            Assert.Equal(new[] { "003", "Norte", "Ibarra" }, new[] { establecimiento.Codigo, establecimiento.Nombre, establecimiento.Direccion });
        }

        [Fact]
        public void EliminarEstablecimiento_LoQuitaDeLaLista()
        {
            var existente = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);

            Assert.True(new ConfiguracionesUsuariosClient().EliminarEstablecimiento(existente.IdEstablecimiento).Exitoso);
            Assert.Empty(new ConfiguracionesUsuariosClient().ListarEstablecimiento().Establecimiento);
        }

        [Fact]
        public void ListarPuntoVenta_IncluyeSuEstablecimiento()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento, "002");

            var punto = new ConfiguracionesUsuariosClient().ListarPuntoVenta().PuntosVenta.Single();

            Assert.Equal("002", punto.CodigoPv);
            Assert.Equal("Matriz 001", punto.NombreEstablecimiento);
        }

        [Fact]
        public void RegistraPruntoVenta_LoRegistraEnElEstablecimiento()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);

            var respuesta = new ConfiguracionesUsuariosClient().RegistraPruntoVenta(new ItemPuntoVentaViewModel { IdEstablecimiento = establecimiento.IdEstablecimiento, CodigoPv = "002", NombrePv = "Caja 2" });

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal(establecimiento.IdEstablecimiento, Leer(c => c.PuntoVentas.Single(p => p.Codigo == "002").IdEstablecimiento));
        }

        [Fact]
        public void CargarPuntoVenta_DevuelveElPunto()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            var existente = DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);

            var punto = new ConfiguracionesUsuariosClient().CargarPuntoVenta(existente.IdPuntoVenta);

            Assert.Equal("Caja 001", punto.NombrePv);
            Assert.Equal(Empresa.RazonSocial, punto.RazonSocial);
        }

        [Fact]
        public void EditarPuntoVenta_CambiaElPuntoYNoSuEstablecimiento()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            var existente = DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);
            var modelo = new ItemPuntoVentaViewModel { IdPuntoVenta = existente.IdPuntoVenta, IdEstablecimiento = establecimiento.IdEstablecimiento, CodigoPv = "009", NombrePv = "Caja 9" };

            Assert.True(new ConfiguracionesUsuariosClient().EditarPuntoVenta(modelo).Exitoso);

            Assert.Equal("Caja 9", Leer(c => c.PuntoVentas.Find(existente.IdPuntoVenta).Nombre));
            Assert.Equal("Matriz 001", Leer(c => c.Establecimientos.Find(establecimiento.IdEstablecimiento).Nombre));
        }

        [Fact]
        public void EliminarPuntoVenta_LoQuitaDeLaLista()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            var existente = DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);

            Assert.True(new ConfiguracionesUsuariosClient().EliminarPuntoVenta(existente.IdPuntoVenta).Exitoso);
            Assert.Empty(new ConfiguracionesUsuariosClient().ListarPuntoVenta().PuntosVenta);
        }

        [Fact]
        public void Rechazos_RepetidosSinPlanOPropioUsuario()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);
            var cliente = new ConfiguracionesUsuariosClient();

            Assert.Equal("El establecimiento ya se encuentra registrado", cliente.RegistraEstablecimiento(new ItemEstablecimientoViewModel { Codigo = "001" }, carpetaLogos).Mensaje);
            Assert.Equal("El punto de emisión ya se encuentra registrado", cliente.RegistraPruntoVenta(new ItemPuntoVentaViewModel { IdEstablecimiento = establecimiento.IdEstablecimiento, CodigoPv = "001" }).Mensaje);
            Assert.Equal("Error. La empresa no tiene plan asignado.", cliente.GuardarRenovacionPlanEmpresa(new PerfilUsuarioRenovarPlanViewModel { IdEmpresa = Empresa.IdEmpresa }, IdUsuario).Mensaje);
            Assert.Equal("No se puede eliminar el usuario.", cliente.EliminarUser(IdUsuario).Mensaje);
        }

        [Fact]
        public void NoEncontrado_DevuelveError()
        {
            var cliente = new ConfiguracionesUsuariosClient();

            Assert.False(cliente.Eliminar(99).Exitoso);
            Assert.False(cliente.EditarUsuarioEmpresa(new PerfilUsuarioViewModel(), 99).Exitoso);
            Assert.False(cliente.EditarPerfil(new PerfilUsuarioModel { IdUsuario = 99 }).Exitoso);
            Assert.False(cliente.EditarEstablecimiento(new ItemEstablecimientoViewModel { IdEstablecimiento = 99 }, carpetaLogos).Exitoso);
            Assert.False(cliente.EliminarEstablecimiento(99).Exitoso);
            Assert.False(cliente.EditarPuntoVenta(new ItemPuntoVentaViewModel { IdPuntoVenta = 99 }).Exitoso);
            Assert.False(cliente.EliminarPuntoVenta(99).Exitoso);
            Assert.Null(cliente.RegistraEstablecimientoforImagen(new ItemEstablecimientoViewModel { IdEstablecimiento = 99 }, carpetaLogos));
        }
    }
}
