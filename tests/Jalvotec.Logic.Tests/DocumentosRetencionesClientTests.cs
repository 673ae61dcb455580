/*
 * Tests the withholding client against a test database. The constructor adds an establishment, a
 * supplier and a point of sale whose sequence for document type 6 starts at 1, and keeps their
 * ids. Item and Retencion build models whose totals are worked out the way the client is expected
 * to store them. Crear adds a standard withholding of two lines, used by most tests. Other tests
 * check validation, percentage lookup by date, listing filters, error gathering, voiding, and that
 * another company's withholding stays out of reach.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.DocumentosRetenciones;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Codes of Schema.sql: 1 = 303 renta 10%, 3 = 312 renta 1% until 2022 and 1.75% since 2023, 4 = 327 up to 25%, 8 = IVA 30%.
    public class DocumentosRetencionesClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// These are filled in the constructor because its context is closed once it ends.
        /// </summary>
        private readonly long idEstablecimiento, idPuntoVenta, idPersona;

        public DocumentosRetencionesClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Nombre = "Matriz", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                var proveedor = context.Personas.Add(new Persona { Activo = true, Ruc = "1790011223001", RazonSocial = "PROVEEDOR S.A.", NombreComercial = "Proveedor", EsProveedor = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, FechaCreacion = DateTime.Now });
                // Saved before the point of sale so the establishment id is set, and saved again
                // before the sequence row so the point of sale id is set.
                context.SaveChanges();
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", Nombre = "Caja", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                // Only this point of sale has a withholding sequence, so every withholding created
                // in these tests is numbered on establishment 001, point 002.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 6, SecuenciaDocumento = 1 });
                context.SaveChanges();
                idEstablecimiento = establecimiento.IdEstablecimiento; idPuntoVenta = puntoVenta.IdPuntoVenta; idPersona = proveedor.IdPersona;
            }
        }

        /// <summary>
        /// The amount withheld is the percentage of the base, rounded to two places: 10% of 250 is
        /// 25, 30% of 12 is 3.6, and 10% of 250.55 is 25.055, which rounds to 25.06.
        /// </summary>
        private static ItemDocumentoDetalleRetencionModel Item(long idCodigo, decimal porcentaje, decimal baseImponible, long idDetalle = 0) => new ItemDocumentoDetalleRetencionModel
        {
            IdDocumentoDetalleRetencion = idDetalle, IdCodigoRetencion = idCodigo, PorcentajeSeleccionado = porcentaje, BaseImponible = baseImponible,
            TotalRetenido = decimal.Round(porcentaje * baseImponible / 100, 2), Descripcion = "Compra de servicios"
        };

        /// <summary>
        /// The related document number is sent with dashes and a trailing line break; the create
        /// test expects them to be stripped. The total is the sum of the items' amounts.
        /// </summary>
        private DocumentoRetencionModel Retencion(params ItemDocumentoDetalleRetencionModel[] items) => new DocumentoRetencionModel
        {
            FechaEmision = new DateTime(2024, 5, 10), IdEstablecimiento = idEstablecimiento, IdPuntoVenta = idPuntoVenta, IdPersona = idPersona,
            NumMes = 5, NumAnio = 2024, Descripcion = "Retención factura 123", IdTipoDocumentoObjetoRetencion = 1, FechaEmisionDocumentoObjetoRetencio = new DateTime(2024, 5, 8),
            NumSecuencialDocObjetoRetencion = "001-001-000000123\r\n", TotalValorRetenido = items.Sum(x => x.TotalRetenido), Items = items.ToList()
        };

        private long Crear()
        {
            // Code 1 at 10% on 250 and code 8 at 30% on 12 give 25 + 3.6 = 28.6 withheld.
            var creado = new DocumentosRetencionesClient().CrearDocumento(Retencion(Item(1, 10, 250), Item(8, 30, 12)));
            Assert.True(creado.Exitoso, creado.Mensaje);
            return creado.IdDocumentoCabeceraRetencion;
        }

        [Fact]
        public void CrearDocumento_GuardaCabeceraEItemsYAvanzaLaSecuencia()
        {
            var id = Crear();

            using (var context = new ApoloData.Context())
            {
                var cabecera = context.DocumentoCabeceraRetenciones.Find(id);
                // The sequential joins establishment 001, point 002 and the sequence 1, padded to
                // nine digits.
                Assert.Equal("001-002-000000001", cabecera.Secuencial);
                // The fiscal period is built from NumMes and NumAnio as a two-digit month, a slash
                // and the year.
                Assert.Equal("05/2024", cabecera.PeriodoFiscal);
                Assert.Equal("001001000000123", cabecera.NumSecuencialDocObjetoRetencion);
                Assert.Equal(6, cabecera.IdTipoDocumento);
                Assert.Equal(28.6m, cabecera.TotalValorRetenido);
                // The sequence moves from 1 to 2 after one create.
                Assert.Equal(2, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
                Assert.Equal(new[] { 25m, 3.6m }, context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == id).Select(x => x.TotalRetencion).ToArray());
            }
        }

        [Theory]
        [InlineData("sinItems", "Documento debe tener al menos un item agregado. ")]
        [InlineData("sinPersona", "Verifique que la persona sea la correcta. ")]
        [InlineData("sinSecuencia", "Error, la secuencia no se encuentra registrada.")]
        public void CrearDocumento_DatosIncompletos_NoLoGuarda(string caso, string mensaje)
        {
            // Every case but the empty one sends one valid item, so only the condition named by
            // the case can cause the rejection.
            var modelo = Retencion(caso == "sinItems" ? new ItemDocumentoDetalleRetencionModel[0] : new[] { Item(1, 10, 250) });
            if (caso == "sinPersona") modelo.IdPersona = 0;
            if (caso == "sinSecuencia")
                using (var context = new ApoloData.Context()) { context.SecuenciaDocumentos.Single().Activo = false; context.SaveChanges(); }

            var cliente = new DocumentosRetencionesClient();
            var respuesta = cliente.CrearDocumento(modelo);

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
            using (var context = new ApoloData.Context()) Assert.Empty(context.DocumentoCabeceraRetenciones);
            // the rejected withholding ends its transaction: the same client can go on
            Assert.True(cliente.AnularDocumentosElectronicos(new long[0]).Exitoso);
        }

        [Fact]
        public void CrearDocumentoApi_BuscaElTipoPorNombreYGuardaElPeriodoRecibido()
        {
            // Code 3 at 1.75% on 1000 gives 17.5. The period is set on the model here, as the API
            // path keeps the period it receives.
            var modelo = Retencion(Item(3, 1.75m, 1000));
            modelo.PeriodoFiscal = "05/2024";

            var creado = new DocumentosRetencionesClient().CrearDocumentoApi(modelo, IdUsuario);

            Assert.True(creado.Exitoso, creado.Mensaje);
            var leido = new DocumentosRetencionesClient().GetDatosDocumentElectronico(creado.IdDocumentoCabeceraRetencion);
            Assert.Equal("001-002-000000001", leido.Secuencial);
            Assert.Equal(17.5m, leido.Items.Single().TotalRetenido);
        }

        [Fact]
        public void EditarDocumento_CambiaCabeceraYAnulaLosItemsQuitados()
        {
            var id = Crear();
            long idPrimero;
            using (var context = new ApoloData.Context())
                idPrimero = context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == id).Min(x => x.IdDocumentoDetalleRetencion);
            // The first stored line keeps its id but gets code 2 at 8% on 300. Code 9 is added as
            // a new line with no id. The second stored line is not sent, so the edit must
            // deactivate it.
            var modelo = Retencion(Item(2, 8, 300, idPrimero), Item(9, 70, 12));
            modelo.IdDocumentoCabeceraRetencion = id;
            modelo.Descripcion = "Retención corregida";

            var editado = new DocumentosRetencionesClient().EditarDocumento(modelo);

            Assert.True(editado.Exitoso, editado.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var cabecera = context.DocumentoCabeceraRetenciones.Find(id);
                Assert.Equal("Retención corregida", cabecera.Descripcion);
                // Editing keeps the sequential given at creation.
                Assert.Equal("001-002-000000001", cabecera.Secuencial);
                var activos = context.DocumentoDetalleRetenciones.Where(x => x.IdDocumentoCabeceraRetencion == id && x.Activo).OrderBy(x => x.IdDocumentoDetalleRetencion).ToList();
                Assert.Equal(new long[] { 2, 9 }, activos.Select(x => x.IdCodigoRetencion).ToArray());
                Assert.Equal(idPrimero, activos[0].IdDocumentoDetalleRetencion);
                // The line that was taken out stays in the table, inactive, with the user who
                // removed it.
                Assert.Equal("usuario@empresa.ec", context.DocumentoDetalleRetenciones.Single(x => !x.Activo).UsuarioEliminacion);
            }
        }

        [Fact]
        public void EditarDocumento_Autorizado_NoLoCambia()
        {
            var id = Crear();
            using (var context = new ApoloData.Context()) { context.DocumentoCabeceraRetenciones.Find(id).DocAutorizado = true; context.SaveChanges(); }
            var modelo = Retencion(Item(1, 10, 1));
            modelo.IdDocumentoCabeceraRetencion = id;

            var cliente = new DocumentosRetencionesClient();
            // An edit of an authorised withholding returns null, unlike the message the debit note
            // client gives.
            Assert.Null(cliente.EditarDocumento(modelo));
            using (var context = new ApoloData.Context()) Assert.Equal("Retención factura 123", context.DocumentoCabeceraRetenciones.Find(id).Descripcion);
            // Voiding afterwards with the same client checks that the refused edit did not leave
            // the client unusable.
            Assert.True(cliente.AnularDocumentoElectronicos(id).Exitoso);
        }

        [Fact]
        public void GetDescripcionCodigo_DevuelveLaDelCodigoOVacio()
        {
            var cliente = new DocumentosRetencionesClient();
            Assert.Equal("Transferencia de bienes muebles de naturaleza corporal", cliente.GetDescripcionCodigo(3));
            // An unknown code gives an empty string, not null.
            Assert.Equal("", cliente.GetDescripcionCodigo(999));
        }

        [Theory]
        [InlineData(3, "2022-06-01", "1.00 %")]
        [InlineData(3, "2024-05-10", "1.75 %")]
        [InlineData(4, "2024-05-10", "Hasta: 25.00 %")]
        [InlineData(1, "2014-12-31", " %")]
        public void GetPorcentajes_DevuelveLosQueAplicanEnLaFecha(long idCodigo, string fecha, string esperado)
        {
            // Code 3 gives its old 1% or its later 1.75% depending on the date. Code 4 only has an
            // upper limit, shown as Hasta. Code 1 has no percentage on that date, which leaves
            // just the sign.
            Assert.Equal(esperado, new DocumentosRetencionesClient().GetPorcentajes(idCodigo, fecha));
        }

        [Fact]
        public void ValidarObtenerPorcentajeCodigo_PorcentajeDelCodigo_CalculaElValorRetenido()
        {
            // 10% of 250.55 is 25.055, returned as text rounded to two places, 25.06. The
            // percentage comes back as 10.
            var respuesta = new DocumentosRetencionesClient().ValidarObtenerPorcentajeCodigo(1, "10", "250.55", "2024-05-10");

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal(10m, respuesta.Porcentaje);
            Assert.Equal("25.06", respuesta.CalculoSiHayBase);
        }

        [Theory]
        [InlineData(3, "1.75", "1000", "2022-06-01", "No existe porcentaje para el codigo ingresado. Porcentajes validos 01.00%, ")]
        [InlineData(1, "8", "100", "2024-05-10", "No existe porcentaje para el codigo ingresado. Porcentajes validos 10.00%, ")]
        [InlineData(4, "30", "100", "2024-05-10", "Porcentaje debe ser menor a 0.25%")]
        [InlineData(999, "10", "100", "2024-05-10", "No existe porcentaje para el codigo ingresado.")]
        [InlineData(1, "diez", "100", "2024-05-10", "Valor de porcentaje debe ser numerico.")]
        [InlineData(1, "10", "100,00x", "2024-05-10", "Valor de base imponible debe ser numerico.")]
        [InlineData(1, "10", "100", "sin fecha", "Error al ingresar dato.")]
        public void ValidarObtenerPorcentajeCodigo_DatoInvalido_LoRechaza(long idCodigo, string porcentaje, string baseImponible, string fecha, string mensaje)
        {
            // The cases cover a percentage not allowed on that date, a percentage not in the
            // code's list, a value over code 4's limit, an unknown code, text that is not a number
            // in the percentage or the base, and a date that cannot be read.
            var respuesta = new DocumentosRetencionesClient().ValidarObtenerPorcentajeCodigo(idCodigo, porcentaje, baseImponible, fecha);

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
        }

        [Fact]
        public void ValidarObtenerPorcentajeCodigo_CodigoConVariosPorcentajes_AceptaCualquieraDeEllos()
        {
            // A second percentage row for code 1 is stored as the fraction 0.08, and the typed 8
            // is then accepted next to the 10% row, giving 8 on a base of 100.
            DatosEmpresa.Guardar(c => c.PorcentajesCodigoRetencion.Add(new PorcentajeCodigoRetencion { Activo = true, IdCodigoRetencion = 1, Porcentaje = 0.08m, AplicaDesde = new DateTime(2015, 1, 1) }));

            var respuesta = new DocumentosRetencionesClient().ValidarObtenerPorcentajeCodigo(1, "8", "100", "2024-05-10");

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal("8.00", respuesta.CalculoSiHayBase);
        }

        [Theory]
        [InlineData(4, "20", "100", "20.00")]
        [InlineData(1, "10", "", "0.00")]
        public void ValidarObtenerPorcentajeCodigo_MaximoOSinBase(long idCodigo, string porcentaje, string baseImponible, string calculo)
        {
            // Code 4 accepts 20 because it is under its 25% limit and gives 20.00 on a base of
            // 100. An empty base is accepted and gives 0.00.
            var respuesta = new DocumentosRetencionesClient().ValidarObtenerPorcentajeCodigo(idCodigo, porcentaje, baseImponible, "2024-05-10");

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal(calculo, respuesta.CalculoSiHayBase);
        }

        [Fact]
        public void CalcularTotalesItems_SumaLoRetenidoDeCadaItem()
        {
            // The total is the sum of the items' rounded amounts: 25.06 + 3.6 = 28.66.
            var totales = new DocumentosRetencionesClient().CalcularTotalesItems(new List<ItemDocumentoDetalleRetencionModel> { Item(1, 10, 250.55m), Item(8, 30, 12) }, Empresa.IdEmpresa);

            Assert.True(totales.Exitoso);
            Assert.Equal(28.66m, totales.TotalRetenido);
        }

        [Theory]
        [InlineData("Documentos Totales", null, null, 2)]
        [InlineData("Documentos Anulados", null, null, 1)]
        [InlineData("Documentos Pendientes", null, null, 1)]
        [InlineData(null, "001-002-000000002", null, 1)]
        [InlineData(null, null, "2024-06-01", 0)]
        public void ListarDocumentosElectronicosRetencion_FiltraPorSeleccionCodigoYFechas(string seleccion, string codigo, string desde, int esperados)
        {
            // Two withholdings are created; the first, numbered 1, is voided and the second,
            // numbered 2, stays pending. The code filter matches only the second.
            var idAnulado = Crear();
            Crear();
            new DocumentosRetencionesClient().AnularDocumentosElectronicos(new[] { idAnulado });
            // With no start date both ends are null; otherwise the range runs one month from the
            // date given, which is after the emission date, so that case finds nothing.
            DateTime? fechaDesde = desde == null ? (DateTime?)null : DateTime.Parse(desde);

            var lista = new DocumentosRetencionesClient().ListarDocumentosElectronicosRetencion(fechaDesde, fechaDesde?.AddMonths(1), null, seleccion, codigo).ToList();

            Assert.Equal(esperados, lista.Count);
            Assert.All(lista, x => Assert.Equal(2, x.Items.Count));
            // The lists show the supplier's trade name, while GetDatosDocumentElectronico gives
            // the RUC and business name.
            Assert.All(lista, x => Assert.Equal("Proveedor", x.NombrePersona));
        }

        [Fact]
        public void ListarDocumentosElectronicosRetencionApi_ListaLasDelRangoConSusItems()
        {
            Crear();
            var filtros = new FiltrosDocumentosElectronicosModel { Desde = new DateTime(2024, 5, 1), Hasta = new DateTime(2024, 5, 31), TipoSeleccion = "Documentos Pendientes" };

            var lista = new DocumentosRetencionesClient().ListarDocumentosElectronicosRetencionApi(filtros, IdUsuario);

            var retencion = lista.Retenciones.Single();
            // The item codes come back as text, 303 for code 1 and 1 for code 8, and the second
            // item is typed as IVA.
            Assert.Equal(new[] { "303", "1" }, retencion.Items.Select(x => x.CodigoRetencion).ToArray());
            Assert.Equal("IVA", retencion.Items[1].NombreTipoRetencion);
        }

        [Fact]
        public void GetDatosDocumentElectronico_LeeCabeceraPeriodoEItems()
        {
            var id = Crear();

            var documento = new DocumentosRetencionesClient().GetDatosDocumentElectronico(id);

            Assert.Equal(5, documento.NumMes);
            Assert.Equal(2024, documento.NumAnio);
            Assert.Equal(28.6m, documento.TotalValorRetenido);
            // Each item also carries the code's description and, as this test expects, five code
            // options.
            Assert.Equal("Honorarios profesionales y demás pagos por servicios relacionados con el título profesional", documento.Items[0].DescripcionCodigo);
            Assert.Equal(5, documento.Items[0].Codigos.Count);
        }

        // After an edit that takes out a line, the lists show only the lines kept; the document shows its provider.
        [Fact]
        public void ListasYDocumento_TrasQuitarUnaLinea_MuestranLasLineasVigentesYAlProveedor()
        {
            var id = Crear();
            // Only the first stored line is sent again, so the edit deactivates the second line.
            var modelo = Retencion(Item(1, 10, 250, DatosEmpresa.Leer(c => c.DocumentoDetalleRetenciones.Min(x => x.IdDocumentoDetalleRetencion))));
            modelo.IdDocumentoCabeceraRetencion = id;
            Assert.True(new DocumentosRetencionesClient().EditarDocumento(modelo).Exitoso);

            var lista = new DocumentosRetencionesClient().ListarDocumentosElectronicosRetencion(null, null, null, null, null).Single();
            var api = new DocumentosRetencionesClient().ListarDocumentosElectronicosRetencionApi(new FiltrosDocumentosElectronicosModel(), IdUsuario).Retenciones.Single();

            // Both lists count only active lines, so each shows one item after the edit.
            Assert.Equal(new[] { 1, 1 }, new[] { lista.Items.Count, api.Items.Count });
            Assert.Equal("1790011223001 PROVEEDOR S.A.", new DocumentosRetencionesClient().GetDatosDocumentElectronico(id).NombrePersona);
        }

        [Fact]
        public void GetConteoDocumentos_CuentaAnuladosYNoEnviados()
        {
            var idAnulado = Crear();
            Crear();
            new DocumentosRetencionesClient().AnularDocumentoElectronicos(idAnulado);
            var cliente = new DocumentosRetencionesClient();

            // One withholding is voided and one is never sent. Neither counts as emitted.
            var conteo = cliente.GetConteoDocumentos(cliente.ListarDocumentosElectronicosRetencion(null, null, null, null, null).ToList());

            Assert.Equal(1, conteo.NumDocsAnulados);
            Assert.Equal(1, conteo.NumDocsNoEnviados);
            Assert.Equal(0, conteo.NumDocsEmitidos);
        }

        /// <summary>
        /// Authorisation and reception failed. Signing succeeded, so its leftover message must not
        /// turn into an error.
        /// </summary>
        private static DocumentoRetencionModel ConErrores() => new DocumentoRetencionModel
        {
            DocAutorizado = false, MensajeErrorDocAutorizado = "NO AUTORIZADO", DocRecibido = false, MensajeErrorDocRecibido = "DEVUELTA",
            DocFirmado = true, MensajeErrorocFirmado = "firma anterior"
        };

        [Fact]
        public void ObtenerErroresDocumento_ListaLosPasosFallidos()
        {
            var errores = new DocumentosRetencionesClient().ObtenerErroresDocumento(ConErrores());

            // For a single withholding the authorisation error comes before the reception error.
            Assert.Equal(new[] { "Autorización Documento", "Recepción Documento" }, errores.Select(x => x.TipoError).ToArray());
        }

        [Fact]
        public void ObtenerErroresDocumentos_LlenaLosErroresDeCadaDocumento()
        {
            var documentos = new List<DocumentoRetencionModel> { ConErrores(), new DocumentoRetencionModel() };

            new DocumentosRetencionesClient().ObtenerErroresDocumentos(documentos);

            // Filling the list puts reception before authorisation, the opposite of the
            // single-document method.
            Assert.Equal(new[] { "Recepción Documento", "Autorización Documento" }, documentos[0].ErroresDocumentos.Select(x => x.TipoError).ToArray());
            // A withholding with no failures gets an empty error list, not null.
            Assert.Empty(documentos[1].ErroresDocumentos);
        }

        [Fact]
        public void AnularDocumentoElectronicos_AnulaLaRetencion()
        {
            var id = Crear();

            var respuesta = new DocumentosRetencionesClient().AnularDocumentoElectronicos(id);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var cabecera = context.DocumentoCabeceraRetenciones.Find(id);
                Assert.True(cabecera.DocAnulado);
                // Voiding also records the signed-in user's e-mail as the modifier.
                Assert.Equal("usuario@empresa.ec", cabecera.UsuarioModificacion);
            }
        }

        // A withholding of another company (user 2): the caller can neither edit, void nor read it, nor take its lines into one of its own.
        [Fact]
        public void RetencionDeOtraEmpresa_NoSeEditaAnulaNiLee()
        {
            long id = Crear();
            // The line id sent is the first line of the withholding that is then moved to the
            // other company.
            var ajena = Retencion(Item(1, 10, 1, DatosEmpresa.Leer(c => c.DocumentoDetalleRetenciones.Min(x => x.IdDocumentoDetalleRetencion))));
            ajena.IdDocumentoCabeceraRetencion = id;
            ajena.Descripcion = "cambiada";
            // The caller's own withholding is edited with that foreign line id. The edit succeeds,
            // and the check at the end shows the foreign withholding still has both its lines
            // active.
            var propia = Retencion(ajena.Items.ToArray());
            propia.IdDocumentoCabeceraRetencion = Crear();
            DatosEmpresa.Guardar(c =>
            {
                var otra = c.Empresas.Add(new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now });
                c.SaveChanges();
                c.DocumentoCabeceraRetenciones.Find(id).IdEmpresa = otra.IdEmpresa;
            });
            var cliente = new DocumentosRetencionesClient();

            Assert.False(cliente.EditarDocumento(ajena).Exitoso);
            Assert.True(cliente.EditarDocumento(propia).Exitoso);
            Assert.False(cliente.AnularDocumentoElectronicos(id).Exitoso);
            // Voiding by list ignores the foreign withholding; the final check shows it is not
            // voided.
            cliente.AnularDocumentosElectronicos(new[] { id });
            Assert.Null(cliente.GetDatosDocumentElectronico(id).Secuencial);

            var registro = DatosEmpresa.Leer(c => c.DocumentoCabeceraRetenciones.Find(id));
            // The foreign withholding keeps its description, is not voided, and keeps both active
            // lines.
            Assert.Equal(new object[] { "Retención factura 123", false, 2 }, new object[] { registro.Descripcion, registro.DocAnulado, DatosEmpresa.Leer(c => c.DocumentoDetalleRetenciones.Count(x => x.IdDocumentoCabeceraRetencion == id && x.Activo)) });
        }

        [Fact]
        public void AnularDocumentosElectronicos_AnulaTodasLasIndicadas()
        {
            var ids = new[] { Crear(), Crear() };

            // Both withholdings created are voided in one call.
            var respuesta = new DocumentosRetencionesClient().AnularDocumentosElectronicos(ids);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            using (var context = new ApoloData.Context()) Assert.All(context.DocumentoCabeceraRetenciones.ToList(), x => Assert.True(x.DocAnulado));
        }
    }
}
