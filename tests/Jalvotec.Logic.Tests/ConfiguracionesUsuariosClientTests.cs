using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Base.Infraestructure.Data.Security.ViewModels;
using Jalvotec.Logic.Usuarios;
using Jalvotec.Models.General.ConfiguracionUsuarioViewModels;
using System;
using System.IO;
using System.Linq;
using static Jalvotec.Logic.Tests.DatosEmpresa;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class ConfiguracionesUsuariosClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Each test instance gets its own folder, so logos one test writes never exist for
        /// another; nothing here removes it.
        /// </summary>
        private readonly string carpetaLogos = Path.Combine(Path.GetTempPath(), "logos-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A new client on every use, so no state carries over from one call to the next.
        /// </summary>
        private static ConfiguracionesUsuariosClient Cliente => new ConfiguracionesUsuariosClient();

        /// <summary>
        /// A second company owned by another user. It has no UsuariosxEmpresa link unless a test
        /// adds one.
        /// </summary>
        private static Empresa OtraEmpresa(long idUsuario, DateTime creada)
        {
            var empresa = new Empresa { Activo = true, IdUsuario = idUsuario, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", Correo = "otra@empresa.ec", NumDecimales = 2, FechaCreacion = creada };
            Guardar(c => c.Empresas.Add(empresa));
            return empresa;
        }

        /// <summary>
        /// RUC 0990000000001 is only registered in tests that also call OtraEmpresa.
        /// </summary>
        private static PerfilUsuarioViewModel Perfil() => new PerfilUsuarioViewModel { Ruc = "0990000000001", RazonSocial = "NUEVA S.A.", NombreComercial = "Nueva", Correo = "nueva@empresa.ec", IdActividadEconomica = 2 };

        [Fact]
        public void GetIdUsuarioYRetornarEmprsa_DelUsuarioConectado()
        {
            // Both values come from the principal signed in by BaseDatosPrueba, not from
            // arguments.
            Assert.Equal(IdUsuario, Cliente.GetIdUsuario());
            Assert.Equal(Empresa.IdEmpresa, Cliente.RetornarEmprsa());
        }

        [Fact]
        public void CargarDatosClientes_FiltraPorFechasYEmpresa()
        {
            // Created ten days ago, so it falls outside the yesterday-to-today filter.
            var otra = OtraEmpresa(2, DateTime.Now.AddDays(-10));

            var todas = Cliente.CargarDatosClientes(null, null).Empresas;
            var recientes = Cliente.CargarDatosClientes(DateTime.Today.AddDays(-1), DateTime.Today).Empresas;
            var una = Cliente.CargarDatosClientes(null, null, otra.IdEmpresa).Empresas;

            // The test company is listed first, then the other one.
            Assert.Equal(new long?[] { Empresa.IdEmpresa, otra.IdEmpresa }, todas.Select(e => e.IdEmpresa));
            Assert.Equal(Empresa.Ruc, recientes.Single().Ruc);
            Assert.Equal("OTRA S.A.", una.Single().RazonSocial);
        }

        [Fact]
        public void CargarDatosEmpresaYUsuario_DevuelvenLaEmpresaSuRegimenYPlan()
        {
            Guardar(c =>
            {
                // IdRegimen 1 is the regime EsContribuyenteGeneral reads as true; EditarMiEmpresa
                // sets it for a general taxpayer.
                c.Empresas.Find(Empresa.IdEmpresa).IdRegimen = 1;
                c.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdUsuario = IdUsuario, IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 3, FechaFinalPlan = new DateTime(2027, 1, 1), FechaCreacion = DateTime.Now });
            });

            Assert.True(Cliente.CargarDatosEmpresa().EsContribuyenteGeneral);
            Assert.Equal(Empresa.IdEmpresa, Cliente.CargarDatosEmpresaMasUsuario(Empresa.IdEmpresa, IdUsuario).IdEmpresa);
            Assert.Equal(Empresa.Ruc, Cliente.CargarDatosRenovacionPlanEmpresa(Empresa.IdEmpresa).Ruc);
            var perfil = Cliente.CargarDatosUsuarioEmpresa(IdUsuario);
            // Joins the plan type and the year the plan ends, as set above.
            Assert.Equal("3 2027", $"{perfil.IdTipoPlan} {perfil.FechaFinalPlan?.Year}");
        }

        [Fact]
        public void CargarCatalogosPerfil_DevuelveLosCatalogos()
        {
            var catalogos = Cliente.CargarCatalogosPerfil(IdUsuario);

            Assert.Equal("3 Negocio Popular Natural 2", $"{catalogos.Profesiones.Count} {catalogos.TiposContribuyenteRimpe[1].Descripcion} {catalogos.TiposPersona[0].Nombre} {catalogos.TiposExportador.Count}");
            // Only these four decimal counts are offered.
            Assert.Equal(new[] { 0, 2, 4, 6 }, catalogos.NumeroDecimales.Select(n => n.NumDecimales));
        }

        [Fact]
        public void GuardarRenovacionPlanEmpresa_ReemplazaElPlan()
        {
            Guardar(c => c.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdUsuario = IdUsuario, IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 1, FechaCreacion = DateTime.Now }));
            // Plan type 3 runs one year: a start of 2026-01-01 ends on 2027-01-01, with a value of
            // 100.
            var modelo = new PerfilUsuarioRenovarPlanViewModel { IdEmpresa = Empresa.IdEmpresa, IdTipoPlan = 3, FechaInicioPlan = new DateTime(2026, 1, 1) };

            Assert.Equal("Se renovó correctamente el plan.", Cliente.GuardarRenovacionPlanEmpresa(modelo, IdUsuario).Mensaje);
            // Exactly one plan stays active: the type 1 plan is replaced, not kept alongside.
            var plan = Leer(c => c.PlanesxUsuarios.Single(p => p.Activo));
            Assert.Equal(new DateTime(2027, 1, 1), plan.FechaFinalPlan);
            Assert.Equal(100m, plan.Valor);
        }

        /// <summary>
        /// Regime chosen: general 1, special 3, RIMPE 2 keeping its type, RIMPE without a type
        /// none, simplified companies 4.
        /// </summary>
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

            Assert.True(Cliente.EditarMiEmpresa(modelo).Exitoso);
            // There is still a single company: the signed-in user's existing company is edited
            // rather than a new one created.
            var empresa = Leer(c => c.Empresas.Single());
            Assert.Equal("Nueva", empresa.NombreComercial);
            Assert.Equal(regimen, empresa.IdRegimen);
            Assert.Equal(tipoRimpe, empresa.IdTipoContribuyenteRimpe);
        }

        [Fact]
        public void EditarPerfil_ActualizaLaEmpresa()
        {
            var modelo = new PerfilUsuarioModel { IdUsuario = IdUsuario, Ruc = Empresa.Ruc, RazonSocial = "EMPRESA EDITADA S.A.", EsContribuyenteRimpe = true, IdTipoContribuyenteRimpe = 1 };

            Assert.True(Cliente.EditarPerfil(modelo).Exitoso);

            var empresa = Leer(c => c.Empresas.Single());
            Assert.Equal("EMPRESA EDITADA S.A.", empresa.RazonSocial);
            Assert.Equal(1, empresa.IdTipoContribuyenteRimpe);
            // NumDecimales stays 2 when the model gives none.
            Assert.Equal(2, empresa.NumDecimales);
        }

        [Fact]
        public void GuardarRutaImagen_GuardaLaRutaDelLogo()
        {
            Assert.True(Cliente.GuardarRutaImagen(new PerfilUsuarioViewModel { Ruc = Empresa.Ruc, ArchivoLogo = new LogoSubido() }).Exitoso);
            // The stored path is the fixed root, "LogosEstablecimiento", the company RUC and
            // logo.png.
            Assert.Equal(Path.Combine(@"C:\PruebasFacturacion", "LogosEstablecimiento", Empresa.Ruc, "logo.png"), Leer(c => c.Empresas.Single().RutaImagen));
        }

        [Fact]
        public void GuardarRutaImagenEs_Responde()
        {
            Assert.True(Cliente.GuardarRutaImagenEs(new ItemEstablecimientoViewModel()).Exitoso);
        }

        [Fact]
        public void CreaUsuarioEmpresa_UsuarioNuevo_CreaEmpresaConsumidorFinalYDocumentos()
        {
            var modelo = Perfil();
            modelo.EsContribuyenteRimpe = true; modelo.IdTipoContribuyenteRimpe = 2;

            // User 2 has no company. A new one is created with regime 2 (RIMPE type 2), plus a
            // "Consumidor Final" person and the two document types in this order.
            Assert.True(Cliente.CreaUsuarioEmpresa(modelo, 2).Exitoso);
            var empresa = Leer(c => c.Empresas.Single(e => e.IdUsuario == 2));
            Assert.Equal(2, empresa.IdRegimen);
            Assert.True(Leer(c => c.UsuariosxEmpresas.Any(u => u.IdUsuario == 2 && u.IdEmpresa == empresa.IdEmpresa)));
            Assert.Equal("Consumidor Final", Leer(c => c.Personas.Single(p => p.IdEmpresa == empresa.IdEmpresa).RazonSocial));
            Assert.Equal(new[] { "Orden de facturación", "Factura" }, Leer(c => c.TipoDocumentos.Where(t => t.IdEmpresa == empresa.IdEmpresa).Select(t => t.Nombre).ToList()));
        }

        [Fact]
        public void CreaUsuarioEmpresaExterno_CreaEmpresaYDocumentos()
        {
            var modelo = new UsuarioExternoViewModel { Ruc = "0990000000001", RazonSocial = "EXTERNA S.A.", Correo = "externa@empresa.ec", IdTipoExportador = 1 };

            Assert.True(Cliente.CreaUsuarioEmpresaExterno(modelo, 3).Exitoso);

            var empresa = Leer(c => c.Empresas.Single(e => e.IdUsuario == 3));
            Assert.Equal(1, empresa.IdTipoExportador);
            // Signing up from outside also creates the two document types.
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

            Assert.Equal(esperados, string.Join(",", Cliente.ValidarDatosNuevoUsuario(modelo)));
        }

        [Fact]
        public void EditarUsuarioEmpresa_AsignaYLuegoCambiaElPlan()
        {
            // The second call changes the same plan row instead of adding one. From 2026-01-01,
            // type 1 ends on 2026-02-01 and type 2 on 2026-07-01.
            Cliente.EditarUsuarioEmpresa(new PerfilUsuarioViewModel { IdTipoPlan = 1, FechaInicioPlan = new DateTime(2026, 1, 1) }, IdUsuario);
            var asignado = Leer(c => c.PlanesxUsuarios.Single());
            Cliente.EditarUsuarioEmpresa(new PerfilUsuarioViewModel { IdTipoPlan = 2, FechaInicioPlan = new DateTime(2026, 1, 1) }, IdUsuario);
            var cambiado = Leer(c => c.PlanesxUsuarios.Single());

            Assert.Equal(new DateTime(2026, 2, 1), asignado.FechaFinalPlan);
            Assert.Equal(new DateTime(2026, 7, 1), cambiado.FechaFinalPlan);
            // Assigning a plan also creates the "Orden de facturación" document type for the
            // company.
            Assert.True(Leer(c => c.TipoDocumentos.Any(t => t.IdEmpresa == Empresa.IdEmpresa && t.Nombre == "Orden de facturación")));
        }

        [Fact]
        public void EliminarYEliminarUser_DesactivanEmpresaYUsuario()
        {
            var otra = OtraEmpresa(2, DateTime.Now);
            Guardar(c => c.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdUsuario = 3, IdEmpresa = Empresa.IdEmpresa, FechaCreacion = DateTime.Now }));

            // Both only set Activo to false; the rows stay, as the reads below show.
            Assert.True(Cliente.Eliminar(2).Exitoso);
            Assert.True(Cliente.EliminarUser(3).Exitoso);
            Assert.False(Leer(c => c.Empresas.Find(otra.IdEmpresa).Activo));
            Assert.False(Leer(c => c.UsuariosxEmpresas.Single(u => u.IdUsuario == 3).Activo));
        }

        [Fact]
        public void Establecimiento_ListarEditarCargarYEliminar()
        {
            var existente = Establecimiento(Empresa.IdEmpresa);
            // The held client does the writes, while reads go through new clients and so reflect
            // what was saved.
            var cliente = Cliente;

            Assert.Equal(Empresa.RazonSocial, cliente.ListarEstablecimiento().Establecimiento.Single().NombreEmpresa);
            Assert.True(cliente.EditarEstablecimiento(new ItemEstablecimientoViewModel { IdEstablecimiento = existente.IdEstablecimiento, Codigo = "003", Nombre = "Norte", RutaLogo = @"logos\003\logo.png" }, carpetaLogos).Exitoso);
            var cargado = Cliente.CargarEstablecimiento(existente.IdEstablecimiento);
            // The path was stored with backslashes and comes back with forward slashes.
            Assert.Equal("003 Norte logos/003/logo.png", $"{cargado.Codigo} {cargado.Nombre} {cargado.RutaLogo}");
            Assert.True(cliente.EliminarEstablecimiento(existente.IdEstablecimiento).Exitoso);
            Assert.Empty(Cliente.ListarEstablecimiento().Establecimiento);
        }

        [Fact]
        public void RegistraEstablecimiento_GuardaElLogoDondeDiceElCodigo()
        {
            var modelo = new ItemEstablecimientoViewModel { Codigo = "002", Nombre = "Sucursal", Direccion = "Cuenca", ArchivoLogo = new LogoSubido() };

            Assert.True(Cliente.RegistraEstablecimiento(modelo, carpetaLogos).Exitoso);
            var establecimiento = Leer(c => c.Establecimientos.Single());
            // The logo goes under the given folder, then the company RUC, then the establishment
            // code.
            Assert.Equal(Path.Combine(carpetaLogos, Empresa.Ruc, "002", "logo.png"), establecimiento.RutaLogo);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(establecimiento.RutaLogo));
            Assert.Equal("https://app.portal.example/LogosEstablecimientos/1790000000001/002/logo.png", establecimiento.RutaWebLogo);
        }

        [Fact]
        public void RegistraEstablecimientov2_DevuelveElNuevoOElExistente()
        {
            var modelo = new ItemEstablecimientoViewModel { Codigo = "002", Nombre = "Sucursal" };

            // Registering the same code twice returns the existing establishment, so only one row
            // exists.
            Assert.Equal(Cliente.RegistraEstablecimientov2(modelo, carpetaLogos).IdEstablecimiento, Cliente.RegistraEstablecimientov2(modelo, carpetaLogos).IdEstablecimiento);
            Assert.Equal(1, Leer(c => c.Establecimientos.Count()));
        }

        [Fact]
        public void RegistraEstablecimientoforImagen_GuardaElLogoDelExistente()
        {
            var existente = Establecimiento(Empresa.IdEmpresa);

            var establecimiento = Cliente.RegistraEstablecimientoforImagen(new ItemEstablecimientoViewModel { IdEstablecimiento = existente.IdEstablecimiento, ArchivoLogo = new LogoSubido() }, carpetaLogos);

            // Only the file name is stored. The folder still uses the existing establishment's
            // code "001".
            Assert.Equal("logo.png", establecimiento.RutaLogo);
            Assert.True(File.Exists(Path.Combine(carpetaLogos, Empresa.Ruc, "001", "logo.png")));
            Assert.Equal("logo.png", Leer(c => c.Establecimientos.Find(existente.IdEstablecimiento).RutaLogo));
        }

        [Fact]
        public void PuntoVenta_RegistrarListarEditarCargarYEliminar()
        {
            var establecimiento = Establecimiento(Empresa.IdEmpresa);
            var cliente = Cliente;

            Assert.True(cliente.RegistraPruntoVenta(new ItemPuntoVentaViewModel { IdEstablecimiento = establecimiento.IdEstablecimiento, CodigoPv = "002", NombrePv = "Caja 2" }).Exitoso);
            var listado = Cliente.ListarPuntoVenta().PuntosVenta.Single();
            // The listing joins the establishment's name and code.
            Assert.Equal("Matriz 001", listado.NombreEstablecimiento);
            var punto = Cliente.CargarPuntoVenta(listado.IdPuntoVenta.Value);
            punto.NombrePv = "Caja 9";
            Assert.True(cliente.EditarPuntoVenta(punto).Exitoso);
            // Editing the name keeps the code, and the establishment's name stays "Matriz 001".
            Assert.Equal("Caja 9 002", $"{Cliente.CargarPuntoVenta(listado.IdPuntoVenta.Value).NombrePv} {punto.CodigoPv}");
            Assert.Equal("Matriz 001", Leer(c => c.Establecimientos.Single().Nombre));
            Assert.True(cliente.EliminarPuntoVenta(listado.IdPuntoVenta.Value).Exitoso);
            Assert.Empty(Cliente.ListarPuntoVenta().PuntosVenta);
        }

        [Fact]
        public void Rechazos_RepetidosSinPlanOPropioUsuario()
        {
            var establecimiento = Establecimiento(Empresa.IdEmpresa);
            PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);
            var cliente = Cliente;

            // Rejected in turn: a repeated establishment code, a repeated point code in the same
            // establishment, a renewal with no plan, and removing the signed-in user.
            Assert.Equal("El establecimiento ya se encuentra registrado", cliente.RegistraEstablecimiento(new ItemEstablecimientoViewModel { Codigo = "001" }, carpetaLogos).Mensaje);
            Assert.Equal("El punto de emisión ya se encuentra registrado", cliente.RegistraPruntoVenta(new ItemPuntoVentaViewModel { IdEstablecimiento = establecimiento.IdEstablecimiento, CodigoPv = "001" }).Mensaje);
            Assert.Equal("Error. La empresa no tiene plan asignado.", cliente.GuardarRenovacionPlanEmpresa(new PerfilUsuarioRenovarPlanViewModel { IdEmpresa = Empresa.IdEmpresa }, IdUsuario).Mensaje);
            Assert.Equal("No se puede eliminar el usuario.", cliente.EliminarUser(IdUsuario).Mensaje);
        }

        [Fact]
        public void NoEncontrado_DevuelveError()
        {
            var cliente = Cliente;
            // Unknown ids give a failed result rather than an exception;
            // RegistraEstablecimientoforImagen gives null.
            Assert.False(cliente.Eliminar(99).Exitoso);
            Assert.False(cliente.EditarUsuarioEmpresa(new PerfilUsuarioViewModel(), 99).Exitoso);
            Assert.False(cliente.EditarPerfil(new PerfilUsuarioModel { IdUsuario = 99 }).Exitoso);
            Assert.False(cliente.EditarEstablecimiento(new ItemEstablecimientoViewModel { IdEstablecimiento = 99 }, carpetaLogos).Exitoso);
            Assert.False(cliente.EliminarEstablecimiento(99).Exitoso);
            Assert.False(cliente.EditarPuntoVenta(new ItemPuntoVentaViewModel { IdPuntoVenta = 99 }).Exitoso);
            Assert.False(cliente.EliminarPuntoVenta(99).Exitoso);
            Assert.Null(cliente.RegistraEstablecimientoforImagen(new ItemEstablecimientoViewModel { IdEstablecimiento = 99 }, carpetaLogos));
        }

        [Fact]
        public void ListadosDeEmpresas_CadaUnaConSusDatos()
        {
            var otra = OtraEmpresa(2, DateTime.Now.AddDays(-10));
            // Find returns the same tracked entity within one context, so each tuple sets both
            // fields on a single row.
            Guardar(c =>
            {
                (c.Empresas.Find(Empresa.IdEmpresa).EsContribuyenteEspecial, c.Empresas.Find(Empresa.IdEmpresa).leyendapuntoemision) = (true, "PE-1");
                (c.Empresas.Find(otra.IdEmpresa).IdTipoContribuyenteRimpe, c.Empresas.Find(otra.IdEmpresa).leyendapuntoemision) = (1, "PE-2");
                c.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdUsuario = IdUsuario, IdEmpresa = otra.IdEmpresa, FechaCreacion = DateTime.Now });
            });

            // NumeroPuntoEmision comes from leyendapuntoemision. EsContribuyenteRimpe is true only
            // for the company with a RIMPE type.
            Assert.Equal(new[] { "PE-1 False", "PE-2 True" }, Cliente.CargarDatosClientes(null, null).Empresas.Select(e => $"{e.NumeroPuntoEmision} {e.EsContribuyenteRimpe}"));
            Assert.Equal(otra.IdEmpresa, Cliente.CargarDatosEmpresaMasUsuario(otra.IdEmpresa, IdUsuario).IdEmpresa);
        }

        [Fact]
        public void EditarMiEmpresa_UsuarioSinEmpresa_LaCreaConSusDecimales()
        {
            // Deactivating the only link leaves the user without a company, so EditarMiEmpresa
            // creates one with the given decimals.
            Guardar(c => c.UsuariosxEmpresas.Single().Activo = false);
            var modelo = Perfil();
            modelo.NumDecimales = 4;

            Assert.True(Cliente.EditarMiEmpresa(modelo).Exitoso);
            Assert.Equal(4, Leer(c => c.Empresas.Single(e => e.Ruc == "0990000000001").NumDecimales));
        }

        [Fact]
        public void EstablecimientoYPuntoDeOtraEmpresa_NoSeCarganEditanNiEliminan()
        {
            var otra = OtraEmpresa(2, DateTime.Now);
            var establecimiento = Establecimiento(otra.IdEmpresa).IdEstablecimiento;
            var punto = PuntoVenta(otra.IdEmpresa, establecimiento).IdPuntoVenta;

            // Another company's rows are not found for this user, and loading them throws.
            Assert.Throws<NullReferenceException>(() => Cliente.CargarEstablecimiento(establecimiento));
            Assert.Throws<NullReferenceException>(() => Cliente.CargarPuntoVenta(punto));
            Assert.False(Cliente.EditarEstablecimiento(new ItemEstablecimientoViewModel { IdEstablecimiento = establecimiento, Codigo = "009", Nombre = "Mia" }, carpetaLogos).Exitoso);
            Assert.Null(Cliente.RegistraEstablecimientoforImagen(new ItemEstablecimientoViewModel { IdEstablecimiento = establecimiento, ArchivoLogo = new LogoSubido() }, carpetaLogos));
            Assert.False(Cliente.EditarPuntoVenta(new ItemPuntoVentaViewModel { IdPuntoVenta = punto, CodigoPv = "009", NombrePv = "Mia" }).Exitoso);
            Assert.False(Cliente.EliminarEstablecimiento(establecimiento).Exitoso);
            Assert.False(Cliente.EliminarPuntoVenta(punto).Exitoso);
            // Read back unchanged: same name, still active, still the other company's.
            var guardados = Leer(c => (c.Establecimientos.Find(establecimiento), c.PuntoVentas.Find(punto)));
            Assert.Equal($"Matriz 001 True {otra.IdEmpresa} Caja 001 True {otra.IdEmpresa}", $"{guardados.Item1.Nombre} {guardados.Item1.Activo} {guardados.Item1.IdEmpresa} {guardados.Item2.Nombre} {guardados.Item2.Activo} {guardados.Item2.IdEmpresa}");
        }

        [Fact]
        public void CodigoConCarpetasSuperiores_NoSacaElLogoDeLaCarpetaDeLaEmpresa()
        {
            var fuera = carpetaLogos + "-fuera";
            // The code climbs out of carpetaLogos/<RUC>, so carpetaLogos/<RUC>/../../logos-…-fuera
            // resolves to the sibling folder "fuera". Every call must refuse it and create nothing
            // there.
            var modelo = new ItemEstablecimientoViewModel { IdEstablecimiento = Establecimiento(Empresa.IdEmpresa).IdEstablecimiento, Codigo = Path.Combine("..", "..", Path.GetFileName(fuera)), Nombre = "Sucursal", ArchivoLogo = new LogoSubido() };

            Assert.False(Cliente.RegistraEstablecimiento(modelo, carpetaLogos).Exitoso);
            Assert.Null(Cliente.RegistraEstablecimientov2(modelo, carpetaLogos));
            Assert.False(Cliente.EditarEstablecimiento(modelo, carpetaLogos).Exitoso);
            // An establishment with that code is saved directly so the image call has one to find.
            modelo.IdEstablecimiento = Establecimiento(Empresa.IdEmpresa, modelo.Codigo).IdEstablecimiento;
            Assert.Null(Cliente.RegistraEstablecimientoforImagen(modelo, carpetaLogos));
            Assert.False(Directory.Exists(fuera));
        }
    }
}
