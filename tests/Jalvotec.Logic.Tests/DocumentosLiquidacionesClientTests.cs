/*
 * Tests the purchase-settlement client against a database seeded by the constructor. The seed has
 * one establishment with two points of sale (only the first has a document sequence), one
 * provider, and three products priced 10, 5 and 4. Most tests build the same three-line settlement
 * through Liquidacion, store it with CrearDocumento or its Api variant, and read the stored header
 * back through a new context or the client's own loaders. Others set stored flags directly to
 * drive the edit, listing, counting, voiding, collection and error-reporting paths, or call the
 * calculation methods with no stored document.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Purchase settlements: the company's establishment 001, point of sale 001 and its settlement sequence, a provider,
    // and three products: IVA 15% (with its tax by date), IVA 0% and NO OBJETO DE IVA.
    public class DocumentosLiquidacionesClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Single date used for every line, the emission date, the list filters and the tax-by-date
        /// check. The ImpuestoByDate range seeded below must contain it for the 15% rate to apply.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2025, 1, 15);
        /// <summary>
        /// Generated keys are copied out of the seeding context so tests can use them after that
        /// context is disposed.
        /// </summary>
        private readonly long idEstablecimiento, idPuntoVenta, idPuntoSinSecuencia, idPersona, idIva15, idIva0, idNoObjeto;

        public DocumentosLiquidacionesClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                // The first SaveChanges assigns the establishment key, which both points of sale
                // need as IdEstablecimiento.
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Nombre = "Matriz", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                var punto = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "001", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                // Point 002 never gets a SecuenciaDocumentos row, so selecting it drives the
                // missing-sequence rejection in the theory below.
                var puntoSinSecuencia = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                var persona = context.Personas.Add(new Persona { Activo = true, EsProveedor = true, Ruc = "1712345678", RazonSocial = "PEDRO AGRICULTOR", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, FechaCreacion = DateTime.Now });
                // The tax ids follow the mapping asserted at the end of the file: 6 is IVA 15%, 2
                // is IVA 0% and 3 is the no-IVA id.
                var iva15 = context.Productos.Add(Producto("Maíz", 10M, 6));
                var iva0 = context.Productos.Add(Producto("Semilla", 5M, 2));
                var noObjeto = context.Productos.Add(Producto("Flete", 4M, 3));
                // This save assigns the point-of-sale and product keys before the sequence and tax
                // rows reference them.
                context.SaveChanges();
                // The sequence starts at 1, so the first settlement gets number 000000001 and the
                // stored value then moves to 2.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdTipoDocumento = 1, SecuenciaDocumento = 1 });
                // This dated row ties the first product to tax id 6 over a range that contains
                // Fecha. It is what still yields 15% when a test repoints the product's own
                // IdImpuesto.
                context.ImpuestoByDates.Add(new ImpuestoByDate { Activo = true, IdImpuesto = 6, IdProducto = iva15.IdProducto, FechaInicio = new DateTime(2024, 4, 1), FechaFin = new DateTime(2099, 12, 31) });
                context.SaveChanges();
                idEstablecimiento = establecimiento.IdEstablecimiento; idPuntoVenta = punto.IdPuntoVenta; idPuntoSinSecuencia = puntoSinSecuencia.IdPuntoVenta;
                idPersona = persona.IdPersona; idIva15 = iva15.IdProducto; idIva0 = iva0.IdProducto; idNoObjeto = noObjeto.IdProducto;
            }
        }

        /// <summary>
        /// Builds an active product whose code equals its name and whose price is taken from the
        /// product row. PrecioManual starts false, and only the manual-price case turns it on.
        /// </summary>
        private Producto Producto(string nombre, decimal precio, long idImpuesto) => new Producto
        {
            Activo = true, Nombre = nombre, Codigo = nombre, Precio = precio, IdImpuesto = idImpuesto, IdEmpresa = Empresa.IdEmpresa, IdTipoArticulo = 1, IdUnidadMedida = 1, PrecioManual = false, FechaCreacion = DateTime.Now
        };

        /// <summary>
        /// Descuento is a per-line percentage: a line of 2 at 5 with 10 ends at 9, as the Api
        /// totals test asserts.
        /// </summary>
        private static ItemDocumentoCabeceraLiquidacionModel Item(long idProducto, decimal cantidad, decimal precio, decimal descuento = 0) =>
            new ItemDocumentoCabeceraLiquidacionModel { IdProducto = idProducto, Cantidad = cantidad, Precio = precio, Descuento = descuento, Fecha = Fecha, Descripcion = "linea" };

        /// <summary>
        /// Default settlement traced: 2×10=20 taxed at 15% gives 3, plus 5 at 0% and 4 not subject,
        /// for a total of 32. PorcentajeDescuento applies to the whole document; at 10 every line
        /// falls by 10%, giving 18, 2.7, 4.5, 3.6 and 28.8.
        /// </summary>
        private DocumentoElectronicoLiquidacionModel Liquidacion(decimal descuento = 0) => new DocumentoElectronicoLiquidacionModel
        {
            IdPersona = idPersona, IdEstablecimiento = idEstablecimiento, IdPuntoVenta = idPuntoVenta, IdFormaPago = 1, DiasCredito = 30,
            FechaEmision = Fecha, Descripcion = "Compra de maíz", PorcentajeDescuento = descuento,
            Items = new List<ItemDocumentoCabeceraLiquidacionModel> { Item(idIva15, 2, 10M), Item(idIva0, 1, 5M), Item(idNoObjeto, 1, 4M) }
        };

        /// <summary>
        /// Creates the default settlement and returns only its key. Exitoso is not checked here, so
        /// callers rely on later assertions to expose a failed creation.
        /// </summary>
        private long Crear(decimal descuento = 0) => new DocumentosLiquidacionesClient().CrearDocumento(Liquidacion(descuento)).IdDocumentoCabeceraLiquidacion;

        [Theory]
        [InlineData(0, 20, 3, 5, 4, 32)]
        [InlineData(10, 18, 2.7, 4.5, 3.6, 28.8)]
        public void CrearDocumento_GuardaLineasTotalesYSecuencia(double descuento, double baseIva, double iva, double subtotal0, double noObjeto, double total)
        {
            // Each case feeds the traced figures for a 0% and a 10% document discount.
            var modelo = new DocumentosLiquidacionesClient().CrearDocumento(Liquidacion((decimal)descuento));

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var registro = context.DocumentoCabeceraLiquidaciones.Find(modelo.IdDocumentoCabeceraLiquidacion);
                // Secuencial joins establishment, point and a nine-digit zero-padded sequence with
                // dashes.
                Assert.Equal("001-001-000000001", registro.Secuencial);
                Assert.Equal(3, context.DocumentoDetalleLiquidaciones.Count(x => x.IdDocumentoCabeceraLiquidacion == registro.IdDocumentoCabeceraLiquidacion));
                // The doubles are cast to decimal so that values such as 2.7 compare exactly with
                // the stored decimals. CrearDocumento keeps the 0% subtotal (5) and the
                // not-subject subtotal (4) in separate columns.
                Assert.Equal(new[] { baseIva, iva, subtotal0, noObjeto, total }.Select(x => (decimal)x),
                    new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevIvatotal, registro.ComprobantevSubtotal0, registro.ComprobantevSubtotalNoIva, registro.ComprobantevTotal });
                // Single requires exactly one sequence row, and its value shows that creation
                // consumed number 1.
                Assert.Equal(2, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
            }
        }

        [Theory]
        [InlineData(999, false, "Error, el establecimiento no se encuentra registrado.")]
        [InlineData(0, true, "Error, la secuencia no se encuentra registrada.")]
        public void CrearDocumento_SinEstablecimientoOSecuencia_NoLoGuarda(long otroEstablecimiento, bool puntoSinSecuencia, string mensaje)
        {
            var liquidacion = Liquidacion();
            // Zero keeps the valid establishment, while 999 is expected to match none.
            liquidacion.IdEstablecimiento = otroEstablecimiento == 0 ? idEstablecimiento : otroEstablecimiento;
            if (puntoSinSecuencia) liquidacion.IdPuntoVenta = idPuntoSinSecuencia;

            var modelo = new DocumentosLiquidacionesClient().CrearDocumento(liquidacion);

            Assert.False(modelo.Exitoso);
            Assert.Equal(mensaje, modelo.Mensaje);
            using (var context = new ApoloData.Context())
                Assert.Empty(context.DocumentoCabeceraLiquidaciones);
        }

        [Fact]
        public void CrearDocumentoApi_CalculaTotalesConElIvaDeLaFecha()
        {
            // The Api variant takes the user id and must reach the same 32 total and 3 IVA.
            // SubSinImpuesto is the sum before tax, 20+5+4=29.
            var modelo = new DocumentosLiquidacionesClient().CrearDocumentoApi(Liquidacion(), IdUsuario);

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var registro = context.DocumentoCabeceraLiquidaciones.Find(modelo.IdDocumentoCabeceraLiquidacion);
                Assert.Equal(32M, registro.ComprobantevTotal);
                Assert.Equal(3M, registro.ComprobantevIvatotal);
                Assert.Equal(29M, registro.ComprobantevSubSinImpuesto);
            }
        }

        [Fact]
        public void Api_ItemsAl15_CuentanEnElSubtotalGravado()
        {
            // Stores one document through the Api and separately totals a fresh copy of the same
            // items.
            var modelo = new DocumentosLiquidacionesClient().CrearDocumentoApi(Liquidacion(), IdUsuario);
            var totales = new DocumentosLiquidacionesClient().CalcularTotalesItemsApi(Liquidacion().Items, IdUsuario);

            var registro = DatosEmpresa.Leer(c => c.DocumentoCabeceraLiquidaciones.Find(modelo.IdDocumentoCabeceraLiquidacion));
            // Through the Api the stored 0% subtotal is 9, meaning 5 plus the not-subject 4. This
            // differs from CrearDocumento, which stores 5 and 4 apart.
            Assert.Equal(new[] { 20M, 9M }, new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevSubtotal0 });
            // The item totals still place the 15% line in the taxed subtotal: 20 taxed, 3 tax, 32
            // total.
            Assert.Equal(new[] { 20M, 3M, 32M }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.TotalDocumentoElectronico });
        }

        [Fact]
        public void LineaSinProducto_SeCreaCargaYEdita()
        {
            var liquidacion = Liquidacion();
            // The extra line has no IdProducto. Its Descripcion must come back as the line's
            // product name when the document is loaded.
            liquidacion.Items.Add(new ItemDocumentoCabeceraLiquidacionModel { Cantidad = 1, Precio = 3M, Descripcion = "Transporte", Fecha = Fecha });

            var creada = new DocumentosLiquidacionesClient().CrearDocumento(liquidacion);
            var cargada = new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(creada.IdDocumentoCabeceraLiquidacion);
            // The same model object used for creation is sent to EditarDocumento, and the edit
            // must also succeed for a line without a product.
            var editada = new DocumentosLiquidacionesClient().EditarDocumento(liquidacion);

            Assert.True(creada.Exitoso && editada.Exitoso, editada.Mensaje);
            Assert.Equal("Transporte", cargada.Items.Last().NombreProducto);
        }

        [Fact]
        public void GetDatosDocumentElectronico_DevuelveCabeceraYLineas()
        {
            var modelo = new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(Crear());

            // NombrePersona is the provider's Ruc and company name joined by one space.
            Assert.Equal("1712345678 PEDRO AGRICULTOR", modelo.NombrePersona);
            Assert.Equal("Liquidación de compra de bienes o servicios", modelo.NombreTipoDocumento);
            // The rate shown is 15% because of the dated tax row, not a stored header field.
            Assert.Equal("15%", modelo.PorcentajeIVA);
            // Lines come back in the order they were added.
            Assert.Equal(new[] { "Maíz", "Semilla", "Flete" }, modelo.Items.Select(x => x.NombreProducto));
            Assert.Equal(32M, modelo.ComprobantevTotal);
        }

        [Fact]
        public void GetDatosDocumentOrdenFacturacion_DevuelveLineasConLaEmpresa()
        {
            var modelo = new DocumentosLiquidacionesClient().GetDatosDocumentOrdenFacturacion(Crear());

            // The billing-order view names the company from the base fixture rather than the
            // provider, and lists each line total before tax.
            Assert.Equal("EMPRESA DE PRUEBAS S.A.", modelo.NombrePersona);
            Assert.Equal(new[] { 20M, 5M, 4M }, modelo.Items.Select(x => x.Total));
        }

        [Fact]
        public void GetDatosDocumentOrdenFacturacion_NumDocumentoEsElSiguiente()
        {
            // After one creation the stored sequence is 2, and the billing-order view reports that
            // next number.
            Assert.Equal(2, new DocumentosLiquidacionesClient().GetDatosDocumentOrdenFacturacion(Crear()).NumDocumento);
        }

        [Fact]
        public void EditarDocumento_CambiaLineasYRecalcula()
        {
            var id = Crear();
            var modelo = Liquidacion();
            modelo.IdDocumentoCabeceraLiquidacion = id;
            // Reads back the stored detail key of the first line, the 2×10 product line.
            var lineaMaiz = new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(id).Items.First();
            modelo.Items = new List<ItemDocumentoCabeceraLiquidacionModel> { Item(idIva15, 3, 10M), Item(idIva0, 2, 5M, 10) };
            // Giving the first new item that detail key links it to the existing stored line. The
            // second item has no key, and the not-subject line is left out of the new list.
            modelo.Items[0].IdDocumentoDetalleLiquidacion = lineaMaiz.IdDocumentoDetalleLiquidacion;

            var respuesta = new DocumentosLiquidacionesClient().EditarDocumento(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var editado = new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(id);
            // Line totals are before discount: 3×10=30, and 2×5=10 even though that line carries
            // 10%.
            Assert.Equal(new[] { 30M, 10M }, editado.Items.Select(x => x.Total));
            // Header after the edit: taxed 30 with IVA 4.5, the 0% line reduced from 10 to 9, and
            // a subtotal of 30+9=39.
            Assert.Equal(new[] { 30M, 4.5M, 9M, 39M }, new[] { editado.ComprobantevSubtotal12, editado.ComprobantevIvatotal, editado.ComprobantevSubtotal0, editado.ComprobantevSubtotal });
        }

        [Fact]
        public void EditarDocumento_DescuentoSeRestaUnaVezSeQuitaYLasLineasQuitadasNoSeListan()
        {
            DatosEmpresa.Guardar(c => c.Productos.Find(idIva15).IdImpuesto = 1); // kept at IVA 12%, taxed at 15% by date
            var id = Crear();
            var modelo = Liquidacion();
            modelo.IdDocumentoCabeceraLiquidacion = id;
            // The edit keeps the taxed line with 10% off and the not-subject line, dropping the 0%
            // line.
            modelo.Items = new List<ItemDocumentoCabeceraLiquidacionModel> { Item(idIva15, 2, 10M, 10), Item(idNoObjeto, 1, 4M) };
            modelo.Items[0].IdDocumentoDetalleLiquidacion = new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(id).Items.First().IdDocumentoDetalleLiquidacion;
            // Re-reads the stored header on each call, so it reflects the latest edit.
            // AsEnumerable moves the array projection out of the database query into memory.
            Func<decimal[]> totales = () => DatosEmpresa.Leer(c => c.DocumentoCabeceraLiquidaciones.Where(x => x.IdDocumentoCabeceraLiquidacion == id).AsEnumerable()
                .Select(x => new[] { x.ComprobantevSubtotal12.Value, x.ComprobantevIvatotal, x.ComprobantevSubSinImpuesto.Value }).Single());

            Assert.True(new DocumentosLiquidacionesClient().EditarDocumento(modelo).Exitoso);
            // Discount applied once: 2×10 less 10% is 18, IVA 15% of 18 is 2.7, and the pre-tax
            // sum 18+4 is 22.
            Assert.Equal(new[] { 18M, 2.7M, 22M }, totales());
            modelo.Items[0].Descuento = 0;
            Assert.True(new DocumentosLiquidacionesClient().EditarDocumento(modelo).Exitoso);
            // Removing the discount restores 20, 3 and 24 rather than carrying the earlier
            // reduction forward.
            Assert.Equal(new[] { 20M, 3M, 24M }, totales());
            // Passing all nulls lists every document. The single stored one must show only the two
            // kept lines, not the removed one.
            Assert.Equal(2, new DocumentosLiquidacionesClient().ListarDocumentosElectronicos(null, null, null, null, null).Single().Items.Count);
            Assert.Equal(2, new DocumentosLiquidacionesClient().GetDatosDocumentOrdenFacturacion(id).Items.Count);
        }

        [Theory]
        [InlineData(0, 1, false, false, "Verifique que los días de crédito sean correctos.")]
        [InlineData(30, 0, false, false, "Verifique que la forma de pago sea correcta.")]
        [InlineData(0, 0, false, false, "Verifique que los días de crédito sean correctos.Verifique que la forma de pago sea correcta.")]
        [InlineData(30, 1, true, false, "Error, documento no posee items seleccionados.")]
        [InlineData(30, 1, false, true, "Documento no apto para editar.")]
        public void EditarDocumento_DatosInvalidosOAutorizado_NoLoEdita(int diasCredito, long idFormaPago, bool sinItems, bool autorizado, string mensaje)
        {
            // The document is created valid, then only the edit model is made invalid.
            var id = Crear();
            if (autorizado)
                using (var context = new ApoloData.Context())
                {
                    // Setting DocAutorizado directly on the row makes the document ineligible for
                    // editing.
                    context.DocumentoCabeceraLiquidaciones.Find(id).DocAutorizado = true;
                    context.SaveChanges();
                }
            var modelo = Liquidacion();
            modelo.IdDocumentoCabeceraLiquidacion = id;
            modelo.DiasCredito = diasCredito;
            modelo.IdFormaPago = idFormaPago;
            if (sinItems) modelo.Items.Clear();

            var respuesta = new DocumentosLiquidacionesClient().EditarDocumento(modelo);

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
            // Whatever the rejection reason, the three original lines must remain stored.
            Assert.Equal(3, new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(id).Items.Count);
        }

        [Fact]
        public void AnularDocumentoElectronicos_LoMarcaAnulado()
        {
            var id = Crear();

            Assert.True(new DocumentosLiquidacionesClient().AnularDocumentoElectronicos(id).Exitoso);
            Assert.True(new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(id).DocAnulado);
        }

        [Fact]
        public void AnularDocumentosElectronicos_AnulaLosSeleccionados()
        {
            var ids = new[] { Crear(), Crear(), Crear() };

            // Only the first two keys are passed, so the third document must stay not voided.
            Assert.True(new DocumentosLiquidacionesClient().AnularDocumentosElectronicos(ids.Take(2).ToArray()).Exitoso);
            Assert.Equal(new[] { true, true, false }, ids.Select(x => new DocumentosLiquidacionesClient().GetDatosDocumentElectronico(x).DocAnulado));
        }

        [Fact]
        public void AplicarCobro_LoMarcaCobrado()
        {
            var id = Crear();

            Assert.True(new DocumentosLiquidacionesClient().AplicarCobro(id).Exitoso);
            // After AplicarCobro the single document must appear under the collected filter with
            // DocCobrado set.
            Assert.True(new DocumentosLiquidacionesClient().ListarDocumentosElectronicos(null, null, null, "Documentos Cobrados", null).Single().DocCobrado);
        }

        [Fact]
        public void AnularYCobrar_DocumentoInexistente_Fallan()
        {
            // Key 999 is expected to match no document. The two operations report it with
            // different messages.
            var anular = new DocumentosLiquidacionesClient().AnularDocumentoElectronicos(999);
            var cobrar = new DocumentosLiquidacionesClient().AplicarCobro(999);

            Assert.Equal(new[] { false, false }, new[] { anular.Exitoso, cobrar.Exitoso });
            Assert.Equal("Error Interno contactar a soporte.", anular.Mensaje);
            Assert.Equal("No existe documento electronico.", cobrar.Mensaje);
        }

        [Theory]
        [InlineData("Documentos Totales", null, 3)]
        [InlineData("Documentos Pendientes", null, 1)]
        [InlineData("Documentos Anulados", null, 1)]
        [InlineData("Documentos Cobrados", null, 0)]
        [InlineData("Documentos Emitidos", null, 1)]
        [InlineData(null, "001-001-000000002", 1)]
        public void ListarDocumentosElectronicos_FiltraPorSeleccionYCodigo(string tipoSeleccion, string codigo, int cuantos)
        {
            // Builds three states: the first voided, the second authorized and the third left as
            // created. They get sequence numbers 1, 2 and 3 in that order.
            var ids = new[] { Crear(), Crear(), Crear() };
            new DocumentosLiquidacionesClient().AnularDocumentoElectronicos(ids[0]);
            using (var context = new ApoloData.Context())
            {
                context.DocumentoCabeceraLiquidaciones.Find(ids[1]).DocAutorizado = true;
                context.SaveChanges();
            }

            // Both date bounds are Fecha, so all three documents fall in range. The code filter
            // 001-001-000000002 therefore matches only the second one.
            var docs = new DocumentosLiquidacionesClient().ListarDocumentosElectronicos(Fecha, Fecha, null, tipoSeleccion, codigo, 1, idPersona).ToList();

            Assert.Equal(cuantos, docs.Count);
            // Every listed document must carry its three lines, whatever the filter.
            Assert.All(docs, x => Assert.Equal(3, x.Items.Count));
        }

        [Fact]
        public void ListarDocumentosElectronicosApi_FiltraPorFechasYPersona()
        {
            Crear();
            var filtros = new FiltrosDocumentosElectronicosModel { Desde = Fecha, Hasta = Fecha, IdPersona = idPersona };

            var lista = new DocumentosLiquidacionesClient().ListarDocumentosElectronicosApi(filtros, IdUsuario);
            // Moving both bounds one day past Fecha must exclude the only document.
            filtros.Desde = filtros.Hasta = Fecha.AddDays(1);
            var otroDia = new DocumentosLiquidacionesClient().ListarDocumentosElectronicosApi(filtros, IdUsuario);

            Assert.Equal("1712345678 PEDRO AGRICULTOR", lista.Documentos.Single().NombrePersona);
            Assert.Empty(otroDia.Documentos);
        }

        [Fact]
        public void GetConteoDocumentos_CuentaPorGrupo()
        {
            // Four documents in four states: voided, authorized, reception error text, and
            // untouched.
            var ids = new[] { Crear(), Crear(), Crear(), Crear() };
            new DocumentosLiquidacionesClient().AnularDocumentoElectronicos(ids[0]);
            using (var context = new ApoloData.Context())
            {
                context.DocumentoCabeceraLiquidaciones.Find(ids[1]).DocAutorizado = true;
                // Writing only a reception error message is enough to place this document in the
                // error group.
                context.DocumentoCabeceraLiquidaciones.Find(ids[2]).MensajeErrorDocRecibido = "DEVUELTA";
                context.SaveChanges();
            }
            var cliente = new DocumentosLiquidacionesClient();

            // The counts are computed from an already loaded list rather than by a separate query.
            var conteo = cliente.GetConteoDocumentos(cliente.ListarDocumentosElectronicos(null, null, null, null, null).ToList());

            // Each of the four states falls in exactly one group once, and none is collected.
            Assert.Equal(new[] { 1, 1, 1, 1, 0 }, new[] { conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsErrores, conteo.NumDocsCobrados });
        }

        [Theory]
        [InlineData(null, "Firma fallida", "Error firma documento")]
        [InlineData("No autorizado", "Firma fallida", "Autorización Documento")]
        public void ObtenerErroresDocumentos_DaElPrimerError(string errorAutorizacion, string errorFirma, string tipoError)
        {
            // With only a signing error, that is the one reported. When an authorization error is
            // also present, the single reported error is the authorization one.
            var doc = new DocumentoElectronicoLiquidacionModel { DocAutorizado = false, DocFirmado = false, MensajeErrorDocAutorizado = errorAutorizacion, MensajeErrorocFirmado = errorFirma };

            new DocumentosLiquidacionesClient().ObtenerErroresDocumentos(new List<DocumentoElectronicoLiquidacionModel> { doc });

            // ObtenerErroresDocumentos fills ErroresDocumentos on the passed model instead of
            // returning a value.
            Assert.Equal(tipoError, doc.ErroresDocumentos.Single().TipoError);
        }

        [Fact]
        public void ObtenerErroresDocumento_DaTodosLosErroresDeUnNoAutorizado()
        {
            var doc = new DocumentoElectronicoLiquidacionModel { DocAutorizado = false, DocFirmado = false, DocRecibido = false, MensajeErrorDocAutorizado = "No autorizado", MensajeErrorocFirmado = "Firma fallida", MensajeErrorDocRecibido = "DEVUELTA" };

            // The single-document method returns every error of a non-authorized document rather
            // than the first.
            var errores = new DocumentosLiquidacionesClient().ObtenerErroresDocumento(doc);

            // The order is fixed: authorization, then reception, then signing.
            Assert.Equal(new[] { "Autorización Documento", "Recepción Documento", "Error firma documento" }, errores.Select(x => x.TipoError));
        }

        [Theory]
        [InlineData("iva15", 2, null, null, "15%", 20, 3, 23)]
        [InlineData("iva15", 2, 10.0, null, "15%", 18, 2.7, 20.7)]
        [InlineData("iva0", 2, null, null, "0%", 10, 0, 10)]
        [InlineData("noObjeto", 2, null, null, "NO", 8, 0, 8)]
        [InlineData("manual", 2, null, 7.0, "15%", 14, 2.1, 16.1)]
        public void CalcularSubtotalProducto_SegunImpuestoDescuentoYPrecioManual(string producto, double cantidad, double? descuento, double? precioManual, string tipo, double subtotal, double iva, double total)
        {
            // The manual case reuses the first product, only after flipping its flag.
            long idProducto = producto == "iva0" ? idIva0 : producto == "noObjeto" ? idNoObjeto : idIva15;
            if (producto == "manual")
                using (var context = new ApoloData.Context())
                {
                    context.Productos.Find(idIva15).PrecioManual = true;
                    context.SaveChanges();
                }
            var peticion = new DocumentoElectronicoSubtotalesPeticion { IdProducto = idProducto, Cantidad = (decimal)cantidad, PorcentajeDescuento = (decimal?)descuento, PrecioManual = (decimal?)precioManual, Fecha = Fecha };

            var respuesta = new DocumentosLiquidacionesClient().CalcularSubtotalProducto(peticion, Empresa.IdEmpresa);

            Assert.Equal(tipo, respuesta.TipoImpuesto);
            // The last compared value is built here as subtotal plus IVA, since the response is
            // checked for these two parts only.
            Assert.Equal(new[] { subtotal, iva, total }.Select(x => (decimal)x), new[] { respuesta.SubtotalItem, respuesta.SubtotalItemIva, respuesta.SubtotalItem + respuesta.SubtotalItemIva });
        }

        [Fact]
        public void CalcularTotalesItems_SumaPorTipoDeImpuesto()
        {
            var totales = new DocumentosLiquidacionesClient().CalcularTotalesItems(Liquidacion().Items, Empresa.IdEmpresa);

            // Sums by tax type over the default lines: 20 taxed, 3 IVA, 5 at 0%, 4 not subject, 32
            // total.
            Assert.Equal(new[] { 20M, 3M, 5M, 4M, 32M }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.TotalDocumentoElectronico });
            Assert.Equal("IVA 15%", totales.SimboloIVA);
        }

        [Fact]
        public void CalcularTotalesItemsApi_SumaConElDescuentoDeCadaLinea()
        {
            var items = new List<ItemDocumentoCabeceraLiquidacionModel> { Item(idIva0, 2, 5M, 10), Item(idNoObjeto, 1, 4M) };

            var totales = new DocumentosLiquidacionesClient().CalcularTotalesItemsApi(items, IdUsuario);

            // 2×5=10 less 10% is 9, the not-subject line adds 4, the discount total is 1, and
            // 9+4=13.
            Assert.Equal(new[] { 9M, 4M, 1M, 13M }, new[] { totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.TotalDescuento, totales.TotalDocumentoElectronico });
        }

        [Fact]
        public void CrearPersona_RegistraElProveedorUnaVez()
        {
            var proveedor = new ItemPersonaViewModel { Ruc = "0912345678001", RazonSocial = "HACIENDA LA ESPERANZA", IdTipoTipoPersona = 1, Direccion = "Guayaquil" };

            var respuesta = new DocumentosLiquidacionesClient().CrearPersona(proveedor);
            // The second call sends the same Ruc and must be rejected as already registered.
            var repetida = new DocumentosLiquidacionesClient().CrearPersona(proveedor);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal("0912345678001 HACIENDA LA ESPERANZA", respuesta.NombrePersona);
            Assert.False(repetida.Exitoso);
            Assert.Equal("La persona ya se encuentra registrada.", repetida.Mensaje);
        }

        [Fact]
        public void DownloadFileLiquidacion_LeeElPdfDeLaEmpresa()
        {
            var id = Crear();
            using (var context = new ApoloData.Context())
            {
                // The stored access key becomes the PDF file name that the download looks for.
                context.DocumentoCabeceraLiquidaciones.Find(id).ClaveAccesoXML = "1501202503179000000000120010010000000011234567813";
                context.SaveChanges();
            }
            // The folder path includes the company Ruc and an LD\pdf segment. File.WriteAllBytes
            // does not create folders, so this folder must already exist for the test to run.
            string ruta = @"C:\\PruebasFacturacion\\" + Empresa.Ruc + "\\LD\\pdf\\" + "1501202503179000000000120010010000000011234567813.pdf";
            // Four arbitrary bytes written here must come back unchanged as the download's data.
            File.WriteAllBytes(ruta, new byte[] { 37, 80, 68, 70 });
            try
            {
                var archivo = new DocumentosLiquidacionesClient().DownloadFileLiquidacion(id, "pdf", IdUsuario);
                var sinXml = new DocumentosLiquidacionesClient().DownloadFileLiquidacion(id, "xml", IdUsuario);

                // Ruta holds only the file name, not the full path.
                Assert.Equal("1501202503179000000000120010010000000011234567813.pdf", archivo.Ruta);
                Assert.Equal(new byte[] { 37, 80, 68, 70 }, archivo.Datos);
                // No XML file was written, so asking for xml yields null.
                Assert.Null(sinXml);
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void ConsultaUsuarioYImpuestos_DevuelvenElUsuarioYLosIdsDeIva()
        {
            var cliente = new DocumentosLiquidacionesClient();

            // The user reported by ConsultaUsuario must be the fixture's IdUsuario.
            Assert.Equal(IdUsuario, cliente.ConsultaUsuario().IdUsuario);
            var ids = cliente.getIdImpuestosList();
            // Pins the tax-id mapping the seed data depends on: 1 is IVA 12%, 6 is 15%, 2 is 0%
            // and 3 is no IVA.
            Assert.Equal(new long[] { 1, 6, 2, 3 }, new[] { ids.IdImpuestoIva12, ids.IdImpuestoIva15, ids.IdImpuestoIva0, ids.IdImpuestoNoIva });
        }
    }
}
