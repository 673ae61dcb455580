/*
 * Runs CotizacionClient end to end against the database context. The constructor seeds an
 * establishment, a point of sale, an active Proforma sequence starting at 1 and one customer, then
 * creates three products. Helpers build CotizacionModel requests from those ids and read the saved
 * ProformaCabecera and ProformaDetalle rows back through fresh contexts. The tests cover creation
 * through the web and API paths, listing with filters, per-product and per-list totals, and
 * editing. Most expected totals come from 2 x 10 less 10%, 3 x 5 and 1 x 4.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.Cotizacion;
using Jalvotec.Logic.Productos;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Quotes (proformas): the company's establishment, point of sale and Proforma sequence, one customer and three products
    // (IVA 12%, IVA 0%, NO OBJETO DE IVA) made with ProductosClient as the web application does.
    public class CotizacionClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Document type id carried by the sequence row; the create test expects it to be copied
        /// onto the saved header.
        /// </summary>
        private const long TipoProforma = 7;
        /// <summary>
        /// Ids of the rows seeded in the constructor, shared by every helper so each test's quotes
        /// point at the same establishment, point of sale, customer and products.
        /// </summary>
        private readonly long idEstablecimiento, idPuntoVenta, idPersona, iva12, iva0, noObjeto;

        public CotizacionClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                // Saved on its own first so the generated IdEstablecimiento exists before the
                // point of sale and sequence rows reference it.
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Nombre = "Matriz", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "001", Nombre = "Caja", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                // The only sequence row: the create test expects the first quote to take 1,
                // formatted as 000000001, and the row to move on to 2, and the no-sequence theory
                // reaches it through Single().
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdTipoDocumento = TipoProforma, SecuenciaDocumento = 1 });
                var persona = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", EsCliente = true, FechaCreacion = DateTime.Now });
                // This second save assigns the point of sale and customer ids that are read right
                // after it.
                context.SaveChanges();
                (idEstablecimiento, idPuntoVenta, idPersona) = (establecimiento.IdEstablecimiento, puntoVenta.IdPuntoVenta, persona.IdPersona);
            }
            // Base prices 10, 5 and 4 are what the subtotal theory uses when no manual price is
            // sent, e.g. PNO without one gives 2 x 4 = 8.
            iva12 = Producto("P12", 10m, 1);
            iva0 = Producto("P0", 5m, 2);
            // Only this product allows a manual price, which the subtotal theory exercises as 2 x
            // 6.5 = 13.
            noObjeto = Producto("PNO", 4m, 3, precioManual: true);
        }

        /// <summary>
        /// Creates a product through ProductosClient and fails the test with the client's message
        /// if it is rejected. It returns the id by looking the code up with Single, so a code can
        /// be created only once per test; P15 is therefore made at most once in each.
        /// </summary>
        private long Producto(string codigo, decimal precio, long idImpuesto, bool precioManual = false)
        {
            var respuesta = new ProductosClient().CrearProducto(new ItemProductoViewModel { Codigo = codigo, Nombre = "Producto " + codigo, Precio = precio, IdImpuesto = idImpuesto, IdTipoArticulo = 1, IdUnidadMedida = 1, IdCategoria = 1, PrecioManual = precioManual });
            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            using (var context = new ApoloData.Context())
                return context.Productos.Single(x => x.Codigo == codigo).IdProducto;
        }

        /// <summary>
        /// Builds one quote line. Descuento is a percentage: 10 on 2 x 10 gives 2 off. An idDetalle
        /// of 0 marks a new line, while a stored IdProformaDetalle makes an edit update that line.
        /// </summary>
        private static ItemCotizacionCabeceraModel Item(long idProducto, int cantidad, decimal precio, decimal descuento = 0, long idDetalle = 0) =>
            new ItemCotizacionCabeceraModel { IdProducto = idProducto, Cantidad = cantidad, Precio = precio, Descuento = descuento, Descripcion = "item " + idProducto, IdProformaDetalle = idDetalle };

        /// <summary>
        /// Wraps lines in a quote dated today for the seeded customer, establishment and point of
        /// sale; called with no lines it gives the empty Items list the no-items edit test needs.
        /// </summary>
        private CotizacionModel Cotizacion(params ItemCotizacionCabeceraModel[] items) => new CotizacionModel
        {
            IdPersona = idPersona, FechaEmision = DateTime.Today, Descripcion = "Proforma de prueba", Info2Email = "juan@correo.ec", DiasCredito = 15,
            IdEstablecimiento = idEstablecimiento, IdPuntoVenta = idPuntoVenta, Items = items.ToList()
        };

        /// <summary>
        /// The common three-line quote: 20 less 10% = 18 taxable, 15 at zero tax and 4 not subject
        /// to tax, with 2 of discount in all.
        /// </summary>
        private CotizacionModel TresItems() => Cotizacion(Item(iva12, 2, 10m, 10m), Item(iva0, 3, 5m), Item(noObjeto, 1, 4m));

        /// <summary>
        /// Reads through a new context so the test sees what the client committed, not a cached
        /// entity.
        /// </summary>
        private static ProformaCabecera Cabecera(long id)
        {
            using (var context = new ApoloData.Context())
                return context.ProformaCabeceras.Find(id);
        }

        /// <summary>
        /// Ordered by id, so indexes follow insertion order: created lines first, then lines added
        /// by an edit.
        /// </summary>
        private static List<ProformaDetalle> Detalles(long id)
        {
            using (var context = new ApoloData.Context())
                return context.ProformaDetalles.Where(x => x.IdProformaCabecera == id).OrderBy(x => x.IdProformaDetalle).ToList();
        }

        [Fact]
        public void CrearCotizacion_GuardaCabeceraDetallesYTotalesPorImpuestoVigente()
        {
            var modelo = new CotizacionClient().CrearCotizacion(TresItems());

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            var cabecera = Cabecera(modelo.IdProformaCabecera);
            Assert.Equal("000000001", cabecera.Secuencial);
            Assert.Equal(TipoProforma, cabecera.IdTipoDocumento);
            Assert.Equal(idPuntoVenta, cabecera.IdPuntoVenta);
            // the IVA 12% product is taxed at 15% from April 2024 (ImpuestoByDate), on 20 less the 10% discount
            Assert.Equal(18m, cabecera.ComprobantevSubtotal12);
            Assert.Equal(2.70m, cabecera.ComprobantevIvatotal);
            Assert.Equal(15m, cabecera.ComprobantevSubtotal0);
            // 33 = 18 + 15, so the not-subject 4 stays out of this figure even though it is saved
            // as its own detail total.
            Assert.Equal(33m, cabecera.ComprobantevSubSinImpuesto);
            var detalles = Detalles(modelo.IdProformaCabecera);
            Assert.Equal(new[] { 18m, 15m, 4m }, detalles.Select(x => x.Total));
            Assert.Equal(2m, detalles[0].ValorDescuento);
            // Creating the quote consumes the sequence value, moving it from 1 to 2.
            using (var context = new ApoloData.Context())
                Assert.Equal(2, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
        }

        [Fact]
        public void CrearCotizacionApi_GuardaConTotalesDeLosItems()
        {
            var modelo = new CotizacionClient().CrearCotizacionApi(TresItems(), IdUsuario);

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            var cabecera = Cabecera(modelo.IdProformaCabecera);
            // Unlike CrearCotizacion, the API path is expected to tax the P12 line at 12%: 18 x
            // 0.12 = 2.16. The total is 39.16 = 18 + 2.16 + 15 + 4.
            Assert.Equal(39.16m, cabecera.ComprobantevTotal);
            Assert.Equal(2m, cabecera.ComprobantevDescuentoTotal);
            Assert.Equal(2.16m, cabecera.ComprobantevIvatotal);
            Assert.Equal(18m, cabecera.ComprobantevSubtotal12);
            // 19 = 15 + 4: on this path the zero-tax and not-subject lines are summed into one
            // subtotal.
            Assert.Equal(19m, cabecera.ComprobantevSubtotal0);
            Assert.Equal("usuario@empresa.ec", cabecera.UsuarioCreacion);
            Assert.Equal(3, Detalles(modelo.IdProformaCabecera).Count);
        }

        [Fact]
        public void CrearCotizacionApi_ProductoAl15_CuentaEnSubtotalGravadoYTotal()
        {
            // The product with tax id 6 at 2 x 10 gives 20 taxable, 3 of tax (15%), a total of 23
            // and nothing at zero tax.
            var modelo = new CotizacionClient().CrearCotizacionApi(Cotizacion(Item(Producto("P15", 10m, 6), 2, 10m)), IdUsuario);

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            var cabecera = Cabecera(modelo.IdProformaCabecera);
            Assert.Equal(new[] { 23m, 20m, 0m, 3m }, new[] { cabecera.ComprobantevTotal, cabecera.ComprobantevSubtotal12.Value, cabecera.ComprobantevSubtotal0, cabecera.ComprobantevIvatotal });
        }

        [Fact]
        public void CrearCotizacionApi_ErrorAlCalcularTotales_NoGuarda()
        {
            // Points the company at another user id. The API's totals step must then fail with the
            // asserted message, and no header may be written.
            DatosEmpresa.Guardar(c => c.Empresas.Find(Empresa.IdEmpresa).IdUsuario = IdUsuario + 1);

            var modelo = new CotizacionClient().CrearCotizacionApi(TresItems(), IdUsuario);

            Assert.False(modelo.Exitoso);
            Assert.Equal("Error al calcular totales de items seleccionados", modelo.Mensaje);
            Assert.Empty(DatosEmpresa.Leer(c => c.ProformaCabeceras.ToList()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Crear_SinSecuenciaDeProforma_NoGuarda(bool api)
        {
            using (var context = new ApoloData.Context())
            {
                // Deactivating the only sequence must stop both the web and the API path before
                // any header is saved.
                context.SecuenciaDocumentos.Single().Activo = false;
                context.SaveChanges();
            }
            var cliente = new CotizacionClient();

            var modelo = api ? cliente.CrearCotizacionApi(TresItems(), IdUsuario) : cliente.CrearCotizacion(TresItems());

            Assert.False(modelo.Exitoso);
            Assert.Equal("Error, la secuencia no se encuentra registrada.", modelo.Mensaje);
            using (var context = new ApoloData.Context())
                Assert.Empty(context.ProformaCabeceras);
        }

        [Fact]
        public void ListarDocumentosElectronicos_FiltraPorFechasYLlevaLosItems()
        {
            new CotizacionClient().CrearCotizacion(TresItems());
            // A second quote dated yesterday, which the today-to-today range must leave out.
            var ayer = Cotizacion(Item(iva0, 1, 5m));
            ayer.FechaEmision = DateTime.Today.AddDays(-1);
            new CotizacionClient().CrearCotizacion(ayer);

            // The range includes today. The customer label is expected as identification and name
            // joined by a space, and items come in line order with their product names.
            var lista = new CotizacionClient().ListarDocumentosElectronicos(DateTime.Today, DateTime.Today, null, "Documentos Pendientes", null).ToList();

            var cotizacion = Assert.Single(lista);
            Assert.Equal("000000001", cotizacion.Secuencial);
            Assert.Equal("1712345678 JUAN PEREZ", cotizacion.NombrePersona);
            Assert.Equal("Proforma", cotizacion.TipoDocumento);
            Assert.Equal(new[] { "Producto P12", "Producto P0", "Producto PNO" }, cotizacion.Items.Select(x => x.NombreProducto));
        }

        /// <summary>
        /// Two fresh quotes dated today. The emitted, voided and collected selections match
        /// neither, and a secuencial filter keeps only the second. The Seleccione un codigo
        /// placeholder is expected to act as no filter, and type id 99 matches nothing.
        /// </summary>
        [Theory]
        [InlineData("Documentos Totales", null, null, 2)]
        [InlineData("Documentos Emitidos", null, null, 0)]
        [InlineData("Documentos Anulados", null, null, 0)]
        [InlineData("Documentos Cobrados", null, null, 0)]
        [InlineData(null, "000000002", null, 1)]
        [InlineData(null, "Seleccione un codigo", null, 2)]
        [InlineData(null, null, 99L, 0)]
        public void ListarDocumentosElectronicos_SeleccionesYFiltros(string seleccion, string codigo, long? idTipoDocumento, int cuantos)
        {
            new CotizacionClient().CrearCotizacion(TresItems());
            new CotizacionClient().CrearCotizacion(Cotizacion(Item(iva0, 1, 5m)));

            var lista = new CotizacionClient().ListarDocumentosElectronicos(null, null, null, seleccion, codigo, idTipoDocumento);

            Assert.Equal(cuantos, lista.Count());
            // Only the secuencial row also checks which quote came back.
            if (codigo == "000000002") Assert.Equal("000000002", lista.Single().Secuencial);
        }

        [Fact]
        public void ListarDocumentosElectronicosApi_FiltraPorClienteYDaSoloItemsActivos()
        {
            var creada = new CotizacionClient().CrearCotizacionApi(TresItems(), IdUsuario);
            using (var context = new ApoloData.Context())
            {
                // Deactivates the not-subject line after saving. The header total stays 39.16, but
                // the API list is expected to return only the two active lines.
                context.ProformaDetalles.First(x => x.IdProducto == noObjeto).Activo = false;
                context.SaveChanges();
            }

            var respuesta = new CotizacionClient().ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel { Desde = DateTime.Today, Hasta = DateTime.Today, IdPersona = idPersona, TipoSeleccion = "Documentos Totales" }, IdUsuario);

            var cotizacion = Assert.Single(respuesta.Cotizaciones);
            Assert.Equal(creada.IdProformaCabecera, cotizacion.IdProformaCabecera);
            Assert.Equal(39.16m, cotizacion.ComprobantevTotal);
            Assert.Equal(2, cotizacion.Items.Count);
            // A different customer id yields no quotes.
            Assert.Empty(new CotizacionClient().ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel { IdPersona = idPersona + 1 }, IdUsuario).Cotizaciones);
        }

        /// <summary>
        /// Each row is quantity x price less the discount percent. P12 gives 2 x 10 - 10% = 18,
        /// with 2.16 tax at 12% and 2 off; P15 has the same base with 2.7 at 15%. P0 gives 3 x 5 =
        /// 15, or 13.5 after 1.5 off. PNO gives 2 x 6.5 = 13 with the manual price, or 2 x 4 = 8
        /// without. The values are doubles because attribute arguments cannot be decimal; they are
        /// cast back when the request is built.
        /// </summary>
        [Theory]
        [InlineData("P12", null, 10, "12%", 18, 2.16, 2)]
        [InlineData("P15", null, 10, "15%", 18, 2.7, 2)]
        [InlineData("P0", null, 10, "0%", 13.5, 0, 1.5)]
        [InlineData("P0", null, 0, "0%", 15, 0, 0)]
        [InlineData("PNO", 6.5, 0, "NO", 13, 0, 0)]
        [InlineData("PNO", null, 0, "NO", 8, 0, 0)]
        public void CalcularSubtotalProducto_SegunImpuestoPrecioManualYDescuento(string codigo, double? precioManual, double descuento, string tipo, double subtotal, double iva, double totalDescuento)
        {
            // P15 is not seeded, so its row creates it; P0 is the only row with three units.
            var idProducto = codigo == "P12" ? iva12 : codigo == "P0" ? iva0 : codigo == "P15" ? Producto("P15", 10m, 6) : noObjeto;
            var cantidad = codigo == "P0" ? 3 : 2;

            var respuesta = new CotizacionClient().CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = idProducto, Cantidad = cantidad, PrecioManual = (decimal?)precioManual, PorcentajeDescuento = (decimal)descuento }, Empresa.IdEmpresa);

            Assert.True(respuesta.Exitoso);
            Assert.Equal(tipo, respuesta.TipoImpuesto);
            Assert.Equal((decimal)subtotal, respuesta.SubtotalItem);
            Assert.Equal((decimal)iva, respuesta.SubtotalItemIva);
            Assert.Equal((decimal)totalDescuento, respuesta.TotalDescuentoItem);
        }

        [Fact]
        public void CalcularSubtotalProducto_ProductoDeOtraEmpresa_DaError()
        {
            // The product belongs to the seeded company, so asking under the next company id must
            // fail.
            var respuesta = new CotizacionClient().CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = iva12, Cantidad = 1 }, Empresa.IdEmpresa + 1);

            Assert.False(respuesta.Exitoso);
            Assert.Equal("Error al obtener subtotal del producto.", respuesta.Mensaje);
        }

        [Fact]
        public void CalcularTotalesItemsApi_SumaPorTipoDeImpuesto()
        {
            // The same sums as API creation, without saving: 18 + 2.16 + 15 + 4 = 39.16, with
            // zero-tax (15) and not-subject (4) reported apart.
            var totales = new CotizacionClient().CalcularTotalesItemsApi(TresItems().Items, IdUsuario);

            Assert.True(totales.Exitoso);
            Assert.Equal(18m, totales.SubtotalItemsMasIva);
            Assert.Equal(2.16m, totales.SubtotalItemsIva);
            Assert.Equal(15m, totales.SubtotalItemsCeroIva);
            Assert.Equal(4m, totales.SubtotalItemsNoGrabaIva);
            Assert.Equal(2m, totales.TotalDescuento);
            Assert.Equal(39.16m, totales.TotalDocumentoElectronico);
        }

        [Fact]
        public void CalcularTotalesItemsApi_UsuarioSinEmpresa_DaError()
        {
            // A user id with no company behind it must make the totals fail.
            var totales = new CotizacionClient().CalcularTotalesItemsApi(TresItems().Items, IdUsuario + 1);

            Assert.False(totales.Exitoso);
            Assert.Equal("Error al calcular totales de items seleccionados", totales.Mensaje);
        }

        [Fact]
        public void EditarDocumento_CambiaAgregaYQuitaItems()
        {
            // Two lines are created. The edit keeps the first by id with 4 units, omits the
            // second, and adds a not-subject line with no id.
            var creada = new CotizacionClient().CrearCotizacion(Cotizacion(Item(iva12, 2, 10m), Item(iva0, 3, 5m)));
            var detalles = Detalles(creada.IdProformaCabecera);
            var edicion = Cotizacion(Item(iva12, 4, 10m, idDetalle: detalles[0].IdProformaDetalle), Item(noObjeto, 1, 4m));
            edicion.IdProformaCabecera = creada.IdProformaCabecera;
            edicion.Descripcion = "Editada";

            var modelo = new CotizacionClient().EditarDocumento(edicion);

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            detalles = Detalles(creada.IdProformaCabecera);
            // The omitted line is kept but made inactive and stamped with the deleting user; the
            // new line is appended as the third row.
            Assert.Equal(new[] { true, false, true }, detalles.Select(x => x.Activo));
            Assert.Equal(40m, detalles[0].Total);
            Assert.Equal("usuario@empresa.ec", detalles[1].UsuarioEliminacion);
            Assert.Equal(noObjeto, detalles[2].IdProducto);
            var cabecera = Cabecera(creada.IdProformaCabecera);
            Assert.Equal("Editada", cabecera.Descripcion);
            // 4.80 = 12% of 40, and the subtotal 44 = 40 + 4, so editing recomputes the P12 line
            // at 12%.
            Assert.Equal(4.80m, cabecera.ComprobantevIvatotal);
            Assert.Equal(40m, cabecera.ComprobantevSubtotal12);
            Assert.Equal(4m, cabecera.ComprobantevSubtotalNoIva);
            Assert.Equal(44m, cabecera.ComprobantevSubtotal);
        }

        [Fact]
        public void EditarDocumento_ConDescuento_CalculaSobreElTotalMenosDescuento()
        {
            var creada = new CotizacionClient().CrearCotizacion(Cotizacion(Item(iva12, 2, 10m)));
            var edicion = Cotizacion(Item(iva12, 2, 10m, 10m, Detalles(creada.IdProformaCabecera)[0].IdProformaDetalle), Item(iva0, 3, 5m));
            edicion.IdProformaCabecera = creada.IdProformaCabecera;

            // This overload takes the user id. The 10% discount leaves 18 taxable and 2.16 of tax
            // at 12%.
            Assert.True(new CotizacionClient().EditarDocumento(edicion, IdUsuario).Exitoso);

            var cabecera = Cabecera(creada.IdProformaCabecera);
            Assert.Equal(2.16m, cabecera.ComprobantevIvatotal);
            Assert.Equal(18m, cabecera.ComprobantevSubtotal12);
            Assert.Equal(15m, cabecera.ComprobantevSubtotal0);
        }

        [Fact]
        public void EditarDocumento_QuitaDescuentoCuentaIva15YLaListaSoloLlevaLineasActivas()
        {
            var iva15 = Producto("P15", 10m, 6);
            // Four lines are created. The edit resends three of them by id without the P12
            // discount and drops the zero-tax line.
            var creada = new CotizacionClient().CrearCotizacion(Cotizacion(Item(iva12, 2, 10m, 10m), Item(iva15, 1, 10m), Item(noObjeto, 1, 4m), Item(iva0, 3, 5m)));
            var d = Detalles(creada.IdProformaCabecera);
            var edicion = Cotizacion(Item(iva12, 2, 10m, idDetalle: d[0].IdProformaDetalle), Item(iva15, 1, 10m, idDetalle: d[1].IdProformaDetalle), Item(noObjeto, 1, 4m, idDetalle: d[2].IdProformaDetalle));
            edicion.IdProformaCabecera = creada.IdProformaCabecera;

            Assert.True(new CotizacionClient().EditarDocumento(edicion).Exitoso);

            var cabecera = Cabecera(creada.IdProformaCabecera);
            // Expected: discount 0; taxable 30 = 20 + 10; tax 3.9 = 2.40 (12% of 20) + 1.50 (15%
            // of 10); and 34 = 20 + 10 + 4.
            Assert.Equal(new[] { 0m, 30m, 3.9m, 34m }, new[] { Detalles(creada.IdProformaCabecera)[0].ValorDescuento, cabecera.ComprobantevSubtotal12.Value, cabecera.ComprobantevIvatotal, cabecera.ComprobantevSubSinImpuesto });
            // The unfiltered list holds this one quote, with only its three active lines and no 5%
            // subtotal.
            var listada = new CotizacionClient().ListarDocumentosElectronicos(null, null, null, null, null).Single();
            Assert.Equal(3, listada.Items.Count);
            Assert.Equal(0m, listada.ComprobantevSubtotal5);
        }

        [Fact]
        public void EditarDocumento_SinItems_NoEdita()
        {
            var creada = new CotizacionClient().CrearCotizacion(TresItems());
            // An empty item list: the edit must be refused and the stored description left as
            // created.
            var edicion = Cotizacion();
            edicion.IdProformaCabecera = creada.IdProformaCabecera;

            var modelo = new CotizacionClient().EditarDocumento(edicion);

            Assert.False(modelo.Exitoso);
            Assert.Equal("Error, documento no posee items seleccionados.", modelo.Mensaje);
            Assert.Equal("Proforma de prueba", Cabecera(creada.IdProformaCabecera).Descripcion);
        }

        [Fact]
        public void EditarDocumento_CotizacionInexistente_DaErrorYNoGuarda()
        {
            var edicion = TresItems();
            // Id 99 matches no header, so the edit must report an error and write no detail lines.
            edicion.IdProformaCabecera = 99;

            var modelo = new CotizacionClient().EditarDocumento(edicion);

            Assert.False(modelo.Exitoso);
            Assert.False(string.IsNullOrEmpty(modelo.Mensaje));
            using (var context = new ApoloData.Context())
                Assert.Empty(context.ProformaDetalles);
        }
    }
}
