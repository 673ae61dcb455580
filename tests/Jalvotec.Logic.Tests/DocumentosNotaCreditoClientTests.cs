/*
 * Checks the credit note client against a seeded test database. The constructor writes an
 * establishment, two points of sale, a customer, one product per tax id, date-ranged tax rows, a
 * credit note sequence, and an invoice and a settlement with the same three lines. Each test may
 * first change rows through Cambiar, which commits in its own context. It then calls a fresh
 * client and compares the returned models, or the rows reread through Leer. Crear chains
 * GetDatosFacturaRelacionada and CrearNotaCredito, so each note it makes copies the seeded invoice
 * and takes the next number of the sequence that starts at 1.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.DocumentosNotaCredito;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Credit notes: establishment 001 with point of sale 001 (credit note sequence at 1) and 002 (no sequence), a customer,
    // the document type "Nota de crédito" (4), one product per tax (the 15 % one taxed by date from April 2024), and
    // an invoice 001-001-000000007 and a settlement 001-001-000000003, each with 2 x 10 at 15 %, 1 x 5 at 0 % and 1 x 4 not taxed.
    public class DocumentosNotaCreditoClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Shared issue date; January 2025 lies inside the 2024-04-01 to 2099-12-31 range seeded
        /// for product 6, so notes dated with it are expected at 15 %.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2025, 1, 15);
        /// <summary>
        /// Ids are copied out of the seeding context so the tests can use them after that context
        /// is disposed.
        /// </summary>
        private readonly long idPuntoSinSecuencia, idPersona, idFactura, idLiquidacion;
        /// <summary>
        /// Maps a tax id to the one product seeded with it, so tests pick a product by its tax,
        /// e.g. producto[7] is the 5 % product.
        /// </summary>
        private readonly Dictionary<long, long> producto = new Dictionary<long, long>();

        /// <summary>
        /// Seeds everything in one context, calling SaveChanges between steps because later rows
        /// need the generated ids of earlier ones.
        /// </summary>
        public DocumentosNotaCreditoClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                var idEmpresa = Empresa.IdEmpresa;
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", IdEmpresa = idEmpresa });
                var persona = context.Personas.Add(new Persona { Activo = true, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", IdEmpresa = idEmpresa });
                // Six products, one per tax id, with distinct catalogue prices; the old subtotal
                // rule reads these prices, not the request's.
                foreach (var (idImpuesto, precio) in new[] { (6L, 10m), (2L, 5m), (3L, 4m), (7L, 20m), (5L, 50m), (1L, 100m) })
                    context.Productos.Add(new Producto { Activo = true, Nombre = "Producto " + idImpuesto, Precio = precio, IdImpuesto = idImpuesto, IdEmpresa = idEmpresa, PrecioManual = false });
                // Commits establishment, customer and products so their ids exist before points of
                // sale and tax rows refer to them.
                context.SaveChanges();
                var punto = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "001", IdEmpresa = idEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento });
                // Point 002 gets no sequence row, which the creation failure cases rely on.
                var puntoSinSecuencia = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", IdEmpresa = idEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento });
                // Rereads the saved products to fill the tax-to-product map with their generated
                // ids.
                foreach (var p in context.Productos.ToList()) producto[p.IdImpuesto] = p.IdProducto;
                // Product 6 is taxed by date from April 2024 on; dates before that use another
                // rate.
                context.ImpuestoByDates.Add(new ImpuestoByDate { Activo = true, IdImpuesto = 6, IdProducto = producto[6], FechaInicio = new DateTime(2024, 4, 1), FechaFin = new DateTime(2099, 12, 31) });
                // Product 1's dated row ends in March 2024, so a 2024-01-10 request still finds
                // it.
                context.ImpuestoByDates.Add(new ImpuestoByDate { Activo = true, IdImpuesto = 1, IdProducto = producto[1], FechaInicio = new DateTime(2000, 1, 1), FechaFin = new DateTime(2024, 3, 31) });
                context.SaveChanges();
                // The only sequence is for type 4 at point 001, starting at 1; the first note gets
                // 001-001-000000001 and the counter becomes 2.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = idEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdTipoDocumento = 4, SecuenciaDocumento = 1 });
                // The invoice header totals are set by hand and match the lines: 20 at 15 % gives
                // 3, and 20 + 3 + 5 + 4 = 32.
                var factura = context.DocumentoCabecera.Add(new DocumentoCabecera { Activo = true, IdTipoDocumento = 2, IdEmpresa = idEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdPersona = persona.IdPersona, IdFormaPago = 1, Secuencial = "001-001-000000007", FechaEmision = Fecha, ComprobantevSubtotal12 = 20, ComprobantevIvatotal = 3, ComprobantevTotal = 32 });
                // The settlement header has no totals; the tests expect the client to compute them
                // from its lines.
                var liquidacion = context.DocumentoCabeceraLiquidaciones.Add(new DocumentoCabeceraLiquidacion { Activo = true, IdTipoDocumento = 3, IdEmpresa = idEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdPersona = persona.IdPersona, Secuencial = "001-001-000000003", FechaEmision = Fecha });
                context.SaveChanges();
                // Both documents get the same three lines: 2 x 10 at 15 %, 1 x 5 at 0 % and 1 x 4
                // not taxed, with no discount, so SubTotal equals Total.
                foreach (var (idImpuesto, cantidad, precio) in new[] { (6L, 2m, 10m), (2L, 1m, 5m), (3L, 1m, 4m) })
                {
                    context.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = factura.IdDocumentoCabecera, IdProducto = producto[idImpuesto], Cantidad = cantidad, Precio = precio, SubTotal = cantidad * precio, Total = cantidad * precio });
                    context.DocumentoDetalleLiquidaciones.Add(new DocumentoDetalleLiquidacion { Activo = true, IdDocumentoCabeceraLiquidacion = liquidacion.IdDocumentoCabeceraLiquidacion, IdProducto = producto[idImpuesto], Cantidad = cantidad, Precio = precio, SubTotal = cantidad * precio, Total = cantidad * precio });
                }
                context.SaveChanges();
                // Stores the generated ids after the last commit, while the entities still hold
                // them.
                idPuntoSinSecuencia = puntoSinSecuencia.IdPuntoVenta; idPersona = persona.IdPersona; idFactura = factura.IdDocumentoCabecera; idLiquidacion = liquidacion.IdDocumentoCabeceraLiquidacion;
            }
        }

        /// <summary>
        /// Reads through a new context, so the result comes from committed rows and not from any
        /// context the client used.
        /// </summary>
        private static T Leer<T>(Func<ApoloData.Context, T> lectura)
        {
            using (var context = new ApoloData.Context())
                return lectura(context);
        }

        /// <summary>
        /// Applies a change and commits it in its own context before the client under test runs, so
        /// the client sees the changed data.
        /// </summary>
        private static void Cambiar(Action<ApoloData.Context> cambio)
        {
            using (var context = new ApoloData.Context())
            {
                cambio(context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Changes one note header found by id; used only with ids returned by Crear.
        /// </summary>
        private static void Cambiar(long id, Action<NotaCreditoCabecera> cambio) => Cambiar(c => cambio(c.NotaCreditoCabeceras.Find(id)));

        /// <summary>
        /// Builds a note model from the seeded invoice, then sets the issue date and a reason;
        /// CrearNotaCredito stores the reason as RazonModificacion.
        /// </summary>
        private NotaCreditoModel NotaDeLaFactura()
        {
            var modelo = new DocumentosNotaCreditoClient().GetDatosFacturaRelacionada(idFactura);
            modelo.FechaEmision = Fecha;
            modelo.RazonModificacion = "Devolución";
            return modelo;
        }

        /// <summary>
        /// Each call stores one more note and uses up the next sequence number.
        /// </summary>
        private long Crear() => new DocumentosNotaCreditoClient().CrearNotaCredito(NotaDeLaFactura()).IdNotaCreditoCabecera;

        /// <summary>
        /// Descuento takes the discount or 0, while ValorDescuento stays null when none is given.
        /// The tests read it as a percentage: Item(6, 2, 10, 10) is 20 less 2.
        /// </summary>
        private ItemDocumentNotaCreditoCabeceraModel Item(long idImpuesto, decimal cantidad, decimal precio, decimal? valorDescuento = null) =>
            new ItemDocumentNotaCreditoCabeceraModel { IdProducto = producto[idImpuesto], Cantidad = cantidad, Precio = precio, ValorDescuento = valorDescuento, Descuento = valorDescuento ?? 0 };

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuarioConectado()
        {
            // The client is expected to report the user the test base class is connected as.
            Assert.Equal(IdUsuario, new DocumentosNotaCreditoClient().ConsultaUsuario().IdUsuario);
        }

        [Fact]
        public void GetIdImpuestosList_LeeLosIdsDeCadaIva()
        {
            var ids = new DocumentosNotaCreditoClient().getIdImpuestosList();

            // Fixes the mapping the other tests rely on: tax id 1 is IVA 12, 2 is 0 %, 3 is not
            // taxed, 5 is 8 %, 7 is 5 % and 6 is 15 %.
            Assert.Equal(new long[] { 1, 2, 3, 5, 7, 6 }, new[] { ids.IdImpuestoIva12, ids.IdImpuestoIva0, ids.IdImpuestoNoIva, ids.IdImpuestoIva8, ids.IdImpuestoIva5, ids.IdImpuestoIva15 });
        }

        [Fact]
        public void GetDatosFacturaRelacionada_CopiaCabeceraYLineasDeLaFactura()
        {
            // The first invoice line keeps SubTotal 20 and price 10 but gets quantity 0, so the
            // expected 2 can only come from 20 / 10.
            Cambiar(c => c.DocumentoDetalles.First().Cantidad = 0);

            // Uses the overload that also takes the user id.
            var modelo = new DocumentosNotaCreditoClient().GetDatosFacturaRelacionada(idFactura, IdUsuario);

            Assert.True(modelo.Exitoso);
            Assert.Equal("001-001-000000007", modelo.SecuencialDocumentoCabeceraRelacionado);
            Assert.Equal(new[] { "001", "001", "15%" }, new[] { modelo.CodigoEstablecimiento, modelo.CodigoPuntoVenta, modelo.PorcentajeIVA });
            // These match the hand-set invoice header, so the totals are expected to be copied,
            // not recomputed.
            Assert.Equal(new[] { 20m, 3m, 32m }, new[] { modelo.ComprobantevSubtotal12.Value, modelo.ComprobantevIvatotal, modelo.ComprobantevTotal });
            // a line without quantity takes subtotal / price
            Assert.Equal(new[] { 2m, 1m, 1m }, modelo.Items.Select(x => x.Cantidad));
        }

        [Fact]
        public void GetDatosLiquidacionRelacionada_RecalculaTotalesDeLasLineas()
        {
            var modelo = new DocumentosNotaCreditoClient().GetDatosLiquidacionRelacionada(idLiquidacion, IdUsuario);

            Assert.True(modelo.Exitoso);
            Assert.Equal("Nota de crédito", modelo.NombreTipoDocumento);
            Assert.Equal(3, modelo.Items.Count);
            // Totals the settlement lines: 20 at 15 % gives 3 of IVA, 5 goes to the 0 % subtotal,
            // and 20 + 3 + 5 + 4 = 32.
            Assert.Equal(new[] { 20m, 3m, 5m, 32m }, new[] { modelo.ComprobantevSubtotal12.Value, modelo.ComprobantevIvatotal, modelo.ComprobantevSubtotal0, modelo.ComprobantevTotal });
        }

        [Theory]
        [InlineData(2, "001-001-000000007")]
        [InlineData(1, "001-001-000000003")]
        [InlineData(4, null)]
        public void GetDatosDocumentoRelacionado_EligePorTipoDeDocumento(long tipoDocumento, string secuencial)
        {
            // Type 1 is answered with the settlement and type 2 with the invoice; type 4 is
            // expected to yield no model, which the null-conditional read turns into a null
            // sequence.
            var modelo = new DocumentosNotaCreditoClient().GetDatosDocumentoRelacionado(tipoDocumento, tipoDocumento == 1 ? idLiquidacion : idFactura, IdUsuario);

            Assert.Equal(secuencial, modelo?.SecuencialDocumentoCabeceraRelacionado);
        }

        [Fact]
        public void DocumentoRelacionadoInexistente_DevuelveModeloSinExito()
        {
            var cliente = new DocumentosNotaCreditoClient();

            // Id 999 does not exist; the message is compared exactly, trailing space included.
            var factura = cliente.GetDatosFacturaRelacionada(999);
            Assert.False(factura.Exitoso);
            Assert.Equal("Hubo un error al obtener los datos de la nota de crédito ", factura.Mensaje);
            Assert.False(cliente.GetDatosLiquidacionRelacionada(999, IdUsuario).Exitoso);
        }

        // 2025 is taxed by date at 15 % for product 6; product 1 is at 12 % only until March 2024 and then falls back to its own tax.
        [Theory]
        [InlineData(6, "2025-01-15", 2, 10, null, null, "15%", 20, 3, "15%")]
        [InlineData(6, "2025-01-15", 2, 10, 10.0, null, "15%", 18, 2.7, "15%")]
        [InlineData(6, "2025-01-15", 2, 10, null, 12.0, "15%", 24, 3.6, "15%")]
        [InlineData(1, "2024-01-10", 1, 100, null, null, "12%", 100, 12, "12%")]
        [InlineData(2, "2025-01-15", 1, 5, null, null, "0%", 5, 0, "15%")]
        [InlineData(3, "2025-01-15", 1, 4, null, null, "NO", 4, 0, "15%")]
        [InlineData(7, "2025-01-15", 1, 20, null, null, "5%", 20, 1, "15%")]
        [InlineData(5, "2025-01-15", 1, 50, 10.0, null, "8%", 45, 3.6, "15%")]
        [InlineData(6, "2025-01-15", 0, 10, null, null, "", 0, 0, "15%")]
        public void CalcularSubtotalProducto_AplicaElIvaDelProductoALaFecha(long idImpuesto, string fecha, double cantidad, double precio, double? descuento, double? precioManual,
            string tipo, double subtotal, double iva, string impuestoAplica)
        {
            // Attribute arguments cannot be decimal, so the theory passes doubles and they are
            // cast here.
            var peticion = new DocumentoElectronicoSubtotalesPeticion { IdProducto = producto[idImpuesto], Fecha = DateTime.Parse(fecha), Cantidad = (decimal)cantidad, Precio = (decimal)precio, PorcentajeDescuento = (decimal?)descuento, PrecioManual = (decimal?)precioManual };

            var respuesta = new DocumentosNotaCreditoClient().CalcularSubtotalProducto(peticion, Empresa.IdEmpresa);

            Assert.Equal(tipo, respuesta.TipoImpuesto);
            Assert.Equal((decimal)subtotal, respuesta.SubtotalItem);
            // All rates are summed so one expected value covers each case. Examples: 50 less 10 %
            // is 45, and 45 x 8 % = 3.6; a manual price of 12 gives 2 x 12 = 24, and 24 x 15 % =
            // 3.6; a quantity of 0 gives an empty tax type and zeros.
            Assert.Equal((decimal)iva, respuesta.SubtotalItemIva + respuesta.SubtotalItemIva5 + respuesta.SubtotalItemIva8);
            // ImpuestoAplica is expected to be 15 % for every 2025 request and 12 % for the
            // January 2024 one, whatever the product's own tax.
            Assert.Equal(impuestoAplica, respuesta.ImpuestoAplica);
        }

        [Fact]
        public void CalcularSubtotalProducto_ProductoInexistente_DevuelveError()
        {
            // A product that does not exist is expected to give a failed response with a fixed
            // message, not an exception.
            var respuesta = new DocumentosNotaCreditoClient().CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = 999, Cantidad = 1, Fecha = Fecha }, Empresa.IdEmpresa);

            Assert.False(respuesta.Exitoso);
            Assert.Equal("Error al obtener subtotal del producto.", respuesta.Mensaje);
        }

        // The old rule takes the catalogue price (the request's price only counts for products with a manual price).
        [Theory]
        [InlineData(6, 99, null, "15%", 20, 3)]
        [InlineData(6, 99, 10.0, "15%", 18, 2.7)]
        [InlineData(2, 99, null, "0%", 5, 0)]
        [InlineData(3, 99, null, "NO", 4, 0)]
        [InlineData(7, 99, null, "", 0, 0)]
        public void CalcularSubtotalProducto_old_UsaElPrecioDelCatalogo(long idImpuesto, double precio, double? descuento, string tipo, double subtotal, double iva)
        {
            // The request's price of 99 is ignored. Product 6 at quantity 2 and catalogue price 10
            // gives 20 and 3 of IVA, or 18 and 2.7 with 10 % off; the 5 % product is expected to
            // give an empty type and zeros under this rule.
            var peticion = new DocumentoElectronicoSubtotalesPeticion { IdProducto = producto[idImpuesto], Cantidad = idImpuesto == 6 ? 2 : 1, Precio = (decimal)precio, PorcentajeDescuento = (decimal?)descuento };

            var respuesta = new DocumentosNotaCreditoClient().CalcularSubtotalProducto_old(peticion, Empresa.IdEmpresa);

            Assert.Equal(tipo, respuesta.TipoImpuesto);
            Assert.Equal((decimal)subtotal, respuesta.SubtotalItem);
            Assert.Equal((decimal)iva, respuesta.SubtotalItemIva);
        }

        [Fact]
        public void CalcularTotalesItems_SumaCadaIvaDesdeAbril2024()
        {
            // Expected buckets: 20 less 10 % is 18, with 2.7 at 15 %; 5 at 0 %; 4 not taxed; 20
            // with 1 at 5 %; 50 with 4 at 8 %. Only the first line has a discount, so the total
            // discount is 2.
            var items = new List<ItemDocumentNotaCreditoCabeceraModel> { Item(6, 2, 10, 10), Item(2, 1, 5), Item(3, 1, 4), Item(7, 1, 20), Item(5, 1, 50) };

            var totales = new DocumentosNotaCreditoClient().CalcularTotalesItems(items, Empresa.IdEmpresa);

            Assert.Equal(new[] { "Subtotal 15%", "IVA 15%" }, new[] { totales.SubtotalIVA, totales.SimboloIVA });
            Assert.Equal(new[] { 18m, 2.7m, 5m, 4m, 20m, 1m, 50m, 4m, 2m },
                new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.SubtotalItemsMasIva5, totales.SubtotalItemsIva5, totales.SubtotalItemsMasIva8, totales.SubtotalItemsIva8, totales.TotalDescuento });
            // 104.7 in all: each taxed base plus its IVA, plus the untaxed lines.
            Assert.Equal(20.7m + 5 + 4 + 21 + 54, totales.TotalDocumentoElectronico);
        }

        [Fact]
        public void CalcularTotalesItems_old_SinFechaTomaElIvaDelProducto()
        {
            var items = new List<ItemDocumentNotaCreditoCabeceraModel> { Item(6, 2, 10), Item(2, 1, 5), Item(3, 1, 4) };
            // Only Descuento is set, ValorDescuento stays null; the old rule is expected to apply
            // the 10 % from Descuento alone.
            items[0].Descuento = 10;

            var totales = new DocumentosNotaCreditoClient().CalcularTotalesItems_old(items, Empresa.IdEmpresa);

            // The expected IVA of 2.16 is 12 % of the discounted 18.
            Assert.Equal(new[] { 18m, 2.16m, 5m, 4m, 2m }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.TotalDescuento });
            Assert.Equal(18m + 2.16m + 5 + 4, totales.TotalDocumentoElectronico);
        }

        // The IVA rate follows the issue date: 15 % from April 2024, 12 % before.
        [Theory]
        [InlineData("2025-01-15", 1.5)]
        [InlineData("2024-01-10", 1.2)]
        public void CrearNotaCredito_CopiaLineasDeLaFacturaNumeraYCalculaTotales(string fecha, double iva)
        {
            // The first invoice line's modified quantity of 1 replaces its quantity of 2, so every
            // note line is expected to have 1.
            Cambiar(c => c.DocumentoDetalles.First().CantidadModificado = 1);
            var modelo = NotaDeLaFactura();
            modelo.FechaEmision = DateTime.Parse(fecha);

            var respuesta = new DocumentosNotaCreditoClient().CrearNotaCredito(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var registro = Leer(c => c.NotaCreditoCabeceras.Find(respuesta.IdNotaCreditoCabecera));
            Assert.Equal(new[] { "001-001-000000001", "001-001-000000007", "Devolución" }, new[] { registro.Secuencial, registro.NumDocModificado, registro.RazonModificacion });
            Assert.Equal(new[] { 1m, 1m, 1m }, Leer(c => c.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == registro.IdNotaCreditoCabecera).Select(x => x.Cantidad).ToList()));
            // 10 at 15 % or 12 % gives 1.5 or 1.2. The subtotal is 10 + 5 + 4 = 19; the 15 is 10 +
            // 5, leaving out the 4 not taxed.
            Assert.Equal(new[] { 10m, (decimal)iva, 5m, 4m, 19m, 15m }, new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevIvatotal, registro.ComprobantevSubtotal0, registro.ComprobantevSubtotalNoIva, registro.ComprobantevSubtotal, registro.ComprobantevSubSinImpuesto });
            // Creating the note moves the single sequence counter from 1 to 2.
            Assert.Equal(2, Leer(c => c.SecuenciaDocumentos.Single().SecuenciaDocumento));
        }

        // The invoice's first line has 10 % off (2 of 20, its Total already 18) and a line of 20 at 5 % is added.
        private void FacturaConDescuentoYCincoPorCiento() => Cambiar(c =>
        {
            var linea = c.DocumentoDetalles.First();
            linea.Descuento = 10; linea.ValorDescuento = 2; linea.Total = 18;
            // Tax id 7 makes this added line the 20 at 5 %.
            c.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = idFactura, IdProducto = producto[7], Cantidad = 1, Precio = 20, SubTotal = 20, Total = 20 });
        });

        [Fact]
        public void CrearNotaCredito_LineaConDescuentoYAlCincoPorCiento_EntranUnaVezEnLosTotales()
        {
            FacturaConDescuentoYCincoPorCiento();

            var registro = Leer(c => c.NotaCreditoCabeceras.Find(Crear()));

            // IVA is 18 x 15 % = 2.7 plus 20 x 5 % = 1, so 3.7. The subtotal is 18 + 5 + 4 + 20 =
            // 47; the 43 leaves out the 4 not taxed.
            Assert.Equal(new[] { 18m, 3.7m, 5m, 4m, 47m, 43m }, new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevIvatotal, registro.ComprobantevSubtotal0, registro.ComprobantevSubtotalNoIva, registro.ComprobantevSubtotal, registro.ComprobantevSubSinImpuesto });
        }

        // A note of January 2024 keeps 12 % when edited; a line whose discount is taken off counts in full; the 5 % line is in the subtotal.
        [Fact]
        public void EditarDocumento_ConLaTarifaDeSuFechaYSinElDescuentoQuitado()
        {
            FacturaConDescuentoYCincoPorCiento();
            var nota = NotaDeLaFactura();
            // Dated before April 2024, the note is expected to be created and edited at 12 %.
            nota.FechaEmision = new DateTime(2024, 1, 10);
            var id = new DocumentosNotaCreditoClient().CrearNotaCredito(nota).IdNotaCreditoCabecera;
            var modelo = new DocumentosNotaCreditoClient().GetDatosNotaCredito(id);
            // Edits are rejected with zero credit days (the dias case below), so a valid value is
            // set first.
            modelo.DiasCredito = 30;
            modelo.Items[0].Descuento = 0;

            Assert.True(new DocumentosNotaCreditoClient().EditarDocumento(modelo).Exitoso);

            var registro = Leer(c => c.NotaCreditoCabeceras.Find(id));
            // Without the discount the first line counts as 20, and 20 x 12 % = 2.4 plus 1 from
            // the 5 % line gives 3.4. The subtotal is 20 + 5 + 4 + 20 = 49.
            Assert.Equal(new[] { 20m, 3.4m, 49m }, new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevIvatotal, registro.ComprobantevSubtotal });
        }

        // The settlement of January 2024 is taxed at 12 % with its line's 10 % off; both related documents show their customer.
        [Fact]
        public void DatosRelacionados_MuestranAlClienteYLaLiquidacionSeCalculaASuFecha()
        {
            Cambiar(c =>
            {
                // Moves the settlement to January 2024 so its 15 % product falls back to 12 %.
                c.DocumentoCabeceraLiquidaciones.Find(idLiquidacion).FechaEmision = new DateTime(2024, 1, 10);
                var linea = c.DocumentoDetalleLiquidaciones.First();
                linea.Descuento = 10; linea.ValorDescuento = 2; linea.Total = 18;
            });
            var cliente = new DocumentosNotaCreditoClient();

            var factura = cliente.GetDatosFacturaRelacionada(idFactura);
            var liquidacion = cliente.GetDatosLiquidacionRelacionada(idLiquidacion, IdUsuario);

            // The customer name is expected as its Ruc, a space and its RazonSocial.
            Assert.Equal(new[] { "1712345678 JUAN PEREZ", "1712345678 JUAN PEREZ" }, new[] { factura.NombrePersona, liquidacion.NombrePersona });
            // 18 x 12 % = 2.16; the total is 18 + 2.16 + 5 + 4 = 29.16, and the discount is the
            // line's 2.
            Assert.Equal(new[] { 18m, 2.16m, 2m, 29.16m }, new[] { liquidacion.ComprobantevSubtotal12.Value, liquidacion.ComprobantevIvatotal, liquidacion.TotalDescuento, liquidacion.ComprobantevTotal });
            // A missing settlement gets the same error message as a missing invoice.
            Assert.Equal("Hubo un error al obtener los datos de la nota de crédito ", cliente.GetDatosLiquidacionRelacionada(999, IdUsuario).Mensaje);
        }

        [Fact]
        public void ListarNotasCredito_DevuelvenLaCantidadFraccionaria()
        {
            // 1.5 checks that the fractional quantity survives creation and both listings.
            Cambiar(c => c.DocumentoDetalles.First().CantidadModificado = 1.5m);
            Crear();

            // All null arguments mean no filter, so the one note created is the only result.
            var lista = new DocumentosNotaCreditoClient().ListarNotasCredito(null, null, null, null, null).Single();
            // Default filters with the current user should also return just that note.
            var api = new DocumentosNotaCreditoClient().ListarNotasCreditoApi(new FiltrosDocumentosElectronicosModel(), IdUsuario).Documentos.Single();

            Assert.Equal(new[] { 1.5m, 1.5m }, new[] { lista.Items[0].Cantidad, api.Items[0].Cantidad });
        }

        // Without the related invoice the lines fail after the header is built: neither the note nor its number is kept.
        [Theory]
        [InlineData(false, true, false, "Error, la secuencia seleccionada no es valida.")]
        [InlineData(true, false, false, "Object reference not set to an instance of an object")]
        [InlineData(false, false, true, "Object reference not set to an instance of an object")]
        public void CrearNotaCredito_SinSecuenciaEstablecimientoOFactura_NoLaGuarda(bool otroEstablecimiento, bool puntoSinSecuencia, bool sinFactura, string mensaje)
        {
            var modelo = NotaDeLaFactura();
            // Establishment 999 has no sequence, so creation is expected to stop with the sequence
            // message.
            if (otroEstablecimiento) modelo.IdEstablecimiento = 999;
            if (puntoSinSecuencia) modelo.IdPuntoVenta = idPuntoSinSecuencia;
            // Without the related invoice the header is built and the lines then fail; neither the
            // note nor its number is expected to remain.
            if (sinFactura) modelo.IdDocumentoCabeceraRelacionado = 999;

            var respuesta = new DocumentosNotaCreditoClient().CrearNotaCredito(modelo);

            Assert.False(respuesta.Exitoso);
            // Only the start of the message is compared, so any text the client adds after it does
            // not matter.
            Assert.StartsWith(mensaje, respuesta.Mensaje);
            Assert.Empty(Leer(c => c.NotaCreditoCabeceras.ToList()));
            // The counter stays at 1 in every case, so no number is used up by a failed creation.
            Assert.Equal(1, Leer(c => c.SecuenciaDocumentos.Single().SecuenciaDocumento));
            // A null model is expected to return null rather than an error model.
            Assert.Null(new DocumentosNotaCreditoClient().CrearNotaCredito(null));
        }

        [Fact]
        public void GetDatosNotaCredito_DevuelveCabeceraYLineas()
        {
            var modelo = new DocumentosNotaCreditoClient().GetDatosNotaCredito(Crear());

            Assert.Equal(new[] { "Nota de crédito", "1712345678 JUAN PEREZ", "001-001-000000001", "15%" }, new[] { modelo.NombreTipoDocumento, modelo.NombrePersona, modelo.Secuencial, modelo.PorcentajeIVA });
            // Names come back in the invoice's line order.
            Assert.Equal(new[] { "Producto 6", "Producto 2", "Producto 3" }, modelo.Items.Select(x => x.NombreProducto));
            // A missing id gives a model whose Items is empty, not null.
            Assert.Empty(new DocumentosNotaCreditoClient().GetDatosNotaCredito(999).Items);
        }

        [Fact]
        public void EditarDocumento_QuitaCambiaYAgregaLineasYRecalcula()
        {
            var id = Crear();
            var modelo = new DocumentosNotaCreditoClient().GetDatosNotaCredito(id);
            modelo.DiasCredito = 30;
            // Removes the untaxed line of 4, so the not-taxed subtotal is expected to drop to 0.
            modelo.Items.RemoveAt(2);
            // 3 x 10 = 30 at 15 % now.
            modelo.Items[0].Cantidad = 3;
            // A new line of 2 x 10 with 10 % off adds 18 at 15 %.
            modelo.Items.Add(new ItemDocumentNotaCreditoCabeceraModel { IdProducto = producto[6], Cantidad = 2, Precio = 10, Descuento = 10, Descripcion = "nueva" });

            var respuesta = new DocumentosNotaCreditoClient().EditarDocumento(modelo);

            Assert.True(respuesta.Exitoso);
            var registro = Leer(c => c.NotaCreditoCabeceras.Find(id));
            // Only active lines are counted, in the order kept, removed, added.
            Assert.Equal(new[] { 3m, 1m, 2m }, Leer(c => c.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == id && x.Activo).Select(x => x.Cantidad).ToList()));
            // 30 + (20 - 2 off) at 15 %, 5 at 0 %
            Assert.Equal(new[] { 48m, 7.2m, 5m, 0m, 53m }, new[] { registro.ComprobantevSubtotal12.Value, registro.ComprobantevIvatotal, registro.ComprobantevSubtotal0, registro.ComprobantevSubtotalNoIva, registro.ComprobantevSubtotal });
        }

        [Theory]
        [InlineData("items", "Error, documento no posee items seleccionados.")]
        [InlineData("fecha", "Verifique que la fecha de emisión sea correcta.")]
        [InlineData("dias", "Verifique que los días de crédito sean correctos.")]
        [InlineData("formaPago", "Verifique que la forma de pago sea correcta.")]
        [InlineData("persona", "Verifique que la persona sea la correcta.")]
        [InlineData("autorizado", "Documento no apto para editar. Ya está autorizado opr el SRI")]
        public void EditarDocumento_DatosInvalidosOAutorizado_NoLoCambia(string caso, string mensaje)
        {
            var id = Crear();
            var modelo = new DocumentosNotaCreditoClient().GetDatosNotaCredito(id);
            modelo.DiasCredito = 30;
            // Each case breaks one field, or marks the note authorized in the database, so exactly
            // one rule fails.
            if (caso == "items") modelo.Items.Clear();
            if (caso == "fecha") modelo.FechaEmision = default(DateTime); // the rule reads the date as an en-US host writes it
            if (caso == "dias") modelo.DiasCredito = 0;
            if (caso == "formaPago") modelo.IdFormaPago = null;
            if (caso == "persona") modelo.IdPersona = 0;
            if (caso == "autorizado") Cambiar(id, x => x.DocAutorizado = true);
            // Set in every case; a null Descripcion afterwards shows that the rejected edit saved
            // nothing.
            modelo.Descripcion = "cambiada";

            var cultura = CultureInfo.CurrentCulture;
            // The culture is switched only around the call and restored in finally, so other tests
            // keep the host culture even if the edit throws.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            var cliente = new DocumentosNotaCreditoClient();
            NotaCreditoModel respuesta;
            try { respuesta = cliente.EditarDocumento(modelo); }
            finally { CultureInfo.CurrentCulture = cultura; }

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
            Assert.Null(Leer(c => c.NotaCreditoCabeceras.Find(id)).Descripcion);
            // the rejected edit ends its transaction: the same client collects the note
            Assert.True(cliente.AplicarCobro(id).Exitoso);
        }

        [Fact]
        public void AnularDocumentosElectronico_AnulaYQuitaLaAutorizacion()
        {
            var id = Crear();
            // Marked authorized first, so voiding is expected to clear that flag as well as set
            // DocAnulado and a void date.
            Cambiar(id, x => x.DocAutorizado = true);

            Assert.True(new DocumentosNotaCreditoClient().AnularDocumentosElectronico(id).Exitoso);

            var registro = Leer(c => c.NotaCreditoCabeceras.Find(id));
            Assert.Equal(new[] { true, false, true }, new[] { registro.DocAnulado, registro.DocAutorizado, registro.FechaAnulacion != null });
        }

        [Fact]
        public void AnularDocumentosElectronicos_AnulaLosSeleccionados()
        {
            // Three notes; only the first two are passed, so the third must stay active.
            var ids = new[] { Crear(), Crear(), Crear() };

            Assert.True(new DocumentosNotaCreditoClient().AnularDocumentosElectronicos(ids.Take(2).ToArray()).Exitoso);

            // Ordered by id so the flags line up with creation order.
            Assert.Equal(new[] { true, true, false }, Leer(c => c.NotaCreditoCabeceras.OrderBy(x => x.IdNotaCreditoCabecera).Select(x => x.DocAnulado).ToList()));
        }

        [Fact]
        public void AplicarCobro_RegistraLaFechaDeCobro()
        {
            var id = Crear();

            Assert.True(new DocumentosNotaCreditoClient().AplicarCobro(id).Exitoso);

            Assert.NotNull(Leer(c => c.NotaCreditoCabeceras.Find(id)).FechaCobrado);
        }

        [Fact]
        public void AnularYCobrar_DocumentoInexistente_DevuelveErrorYElClienteSigue()
        {
            var cliente = new DocumentosNotaCreditoClient();
            // Both calls use a missing id and are expected to return the same error message.
            foreach (var respuesta in new[] { cliente.AnularDocumentosElectronico(999), cliente.AplicarCobro(999) })
            {
                Assert.False(respuesta.Exitoso);
                Assert.Equal("No existe documento electronico.", respuesta.Mensaje);
            }
            // After two failures the same client instance must still collect a real note.
            Assert.True(cliente.AplicarCobro(Crear()).Exitoso);
        }

        // A note, invoice and settlement of another company (user 2): the caller can neither read, edit, void nor collect them,
        // nor make a note of that invoice, nor take the foreign note's lines into a note of its own.
        [Fact]
        public void NotaDeOtraEmpresa_NoSeLeeEditaAnulaNiCobra()
        {
            // Two notes of the caller's company; the first is moved to the other company below and
            // the second stays.
            var ajena = new DocumentosNotaCreditoClient().GetDatosNotaCredito(Crear());
            var propia = new DocumentosNotaCreditoClient().GetDatosNotaCredito(Crear());
            var nota = NotaDeLaFactura();
            Cambiar(c =>
            {
                var otra = c.Empresas.Add(new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now });
                c.SaveChanges();
                // Moves the first note, the invoice and the settlement to the new company, which
                // belongs to user 2.
                c.NotaCreditoCabeceras.Find(ajena.IdNotaCreditoCabecera).IdEmpresa = otra.IdEmpresa;
                c.DocumentoCabecera.Find(idFactura).IdEmpresa = otra.IdEmpresa;
                c.DocumentoCabeceraLiquidaciones.Find(idLiquidacion).IdEmpresa = otra.IdEmpresa;
            });
            long id = ajena.IdNotaCreditoCabecera;
            ajena.DiasCredito = propia.DiasCredito = 30;
            ajena.Descripcion = "cambiada";
            // The own note takes the foreign note's line models, with a changed quantity, so a
            // successful edit must still leave the foreign lines at 2, 1, 1.
            propia.Items = ajena.Items;
            propia.Items[0].Cantidad = 9;
            var cliente = new DocumentosNotaCreditoClient();

            // Editing the foreign note is expected to throw rather than return a failed model.
            Assert.Throws<NullReferenceException>(() => new DocumentosNotaCreditoClient().EditarDocumento(ajena));
            Assert.True(cliente.EditarDocumento(propia).Exitoso);
            Assert.Equal(new[] { false, false }, new[] { cliente.AnularDocumentosElectronico(id).Exitoso, cliente.AplicarCobro(id).Exitoso });
            // The bulk void's result is not checked; the reread row below shows the note was not
            // voided.
            cliente.AnularDocumentosElectronicos(new[] { id });
            // Reading the foreign note is expected to give an empty model with no sequence number.
            Assert.Null(cliente.GetDatosNotaCredito(id).Secuencial);
            Assert.Equal(new[] { false, false, false }, new[] { cliente.GetDatosFacturaRelacionada(idFactura).Exitoso, cliente.GetDatosLiquidacionRelacionada(idLiquidacion, IdUsuario).Exitoso, cliente.CrearNotaCredito(nota).Exitoso });

            var registro = Leer(c => c.NotaCreditoCabeceras.Find(id));
            // Still two notes in all, so the failed creation from the moved invoice added none.
            Assert.Equal(new object[] { null, false, null, 2 }, new object[] { registro.Descripcion, registro.DocAnulado, registro.FechaCobrado, Leer(c => c.NotaCreditoCabeceras.Count()) });
            Assert.Equal(new[] { 2m, 1m, 1m }, Leer(c => c.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == id && x.Activo).Select(x => x.Cantidad).ToList()));
        }

        // Four notes: 1 authorized, 2 pending with an authorization error, 3 voided, 4 authorized and collected.
        [Theory]
        [InlineData("Documentos Emitidos", null, null, "1")]
        [InlineData("Documentos Pendientes", null, null, "2")]
        [InlineData("Documentos Anulados", null, null, "3")]
        [InlineData("Documentos Cobrados", null, null, "4")]
        [InlineData("Documentos Totales", null, null, "4,3,2,1")]
        [InlineData(null, "001-001-000000002", null, "2")]
        [InlineData(null, null, "2024-01-01", "")]
        public void ListarNotasCredito_FiltraPorSeleccionCodigoYFechas(string tipoSeleccion, string codigo, string hasta, string secuencias)
        {
            // Creation order gives sequences 1 to 4, which the expected strings use.
            var ids = new[] { Crear(), Crear(), Crear(), Crear() };
            Cambiar(ids[0], x => x.DocAutorizado = true);
            Cambiar(ids[1], x => x.MensajeErrorDocAutorizado = "CLAVE ACCESO REGISTRADA");
            Cambiar(ids[2], x => x.DocAnulado = true);
            Cambiar(ids[3], x => x.DocAutorizado = true);
            new DocumentosNotaCreditoClient().AplicarCobro(ids[3]);
            // A range is set only together with an end date; 2023-01-01 to 2024-01-01 excludes
            // these 2025 notes, so nothing is listed.
            var desde = hasta == null ? (DateTime?)null : new DateTime(2023, 1, 1);

            var lista = new DocumentosNotaCreditoClient().ListarNotasCredito(desde, hasta == null ? (DateTime?)null : DateTime.Parse(hasta), null, tipoSeleccion, codigo, idPersona).ToList();

            // Secuencial is 17 characters, so Substring(16) keeps its last digit, e.g.
            // "001-001-000000002" gives "2".
            Assert.Equal(secuencias, string.Join(",", lista.OrderByDescending(x => x.IdNotaCreditoCabecera).Select(x => x.Secuencial.Substring(16))));
            Assert.All(lista, x => Assert.Equal(3, x.Items.Count));
            // The error message stored on note 2 is expected to show as an authorization error.
            Assert.All(lista.Where(x => x.Secuencial.EndsWith("2")), x => Assert.Equal("Autorización Documento", x.ErroresDocumentos.Single().TipoError));
        }

        [Theory]
        [InlineData(4L, 2)]
        [InlineData(2L, 0)]
        public void ListarNotasCreditoApi_FiltraPorTipoDocumentoYPersona(long idTipoDocumento, int cantidad)
        {
            Crear(); Crear();
            // Both notes are dated Fecha, so a one-day range of Fecha holds them; only the type
            // filter decides the count.
            var filtros = new FiltrosDocumentosElectronicosModel { Desde = Fecha, Hasta = Fecha, IdTipoDocumento = idTipoDocumento, IdPersona = idPersona };

            var documentos = new DocumentosNotaCreditoClient().ListarNotasCreditoApi(filtros, IdUsuario).Documentos;

            Assert.Equal(cantidad, documentos.Count);
            Assert.All(documentos, x => Assert.Equal("Nota de crédito", x.TipoDocumento));
        }

        [Fact]
        public void GetConteoDocumentos_CuentaPorEstado()
        {
            // Five notes: authorized, with an error message, voided, untouched, and authorized
            // then collected.
            var ids = new[] { Crear(), Crear(), Crear(), Crear(), Crear() };
            Cambiar(ids[0], x => x.DocAutorizado = true);
            Cambiar(ids[1], x => x.MensajeErrorDocAutorizado = "DEVUELTA");
            Cambiar(ids[2], x => x.DocAnulado = true);
            Cambiar(ids[4], x => x.DocAutorizado = true);
            var cliente = new DocumentosNotaCreditoClient();
            cliente.AplicarCobro(ids[4]);

            var conteo = cliente.GetConteoDocumentos(cliente.ListarNotasCredito(null, null, null, null, null).ToList());

            // The expected counts show each note landing in exactly one counter: the collected one
            // is not counted as issued, and the untouched one counts as not sent.
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsErrores, conteo.NumDocsCobrados });
        }

        // The list keeps the first error of each document; the single document gets all, and only reception errors once authorized.
        [Theory]
        [InlineData(false, "Envio Correo", "Envio Correo,Autorización Documento,Recepción Documento,Error Ride,Error generación XML,Error firma documento")]
        [InlineData(true, "Recepción Documento", "Recepción Documento")]
        public void ObtenerErrores_DeLaListaYDelDocumento(bool autorizado, string errorLista, string erroresDocumento)
        {
            // A model with every step flag false and every error message set; only the
            // authorization message depends on the case.
            NotaCreditoModel Modelo() => new NotaCreditoModel
            {
                DocAutorizado = autorizado, DocEnviar = false, DocRecibido = false, DocRide = false, DocXmlGenerado = false, DocFirmado = false,
                MensajeErrorCorreoEnviado = "c", MensajeErrorDocAutorizado = autorizado ? null : "a", MensajeErrorDocRecibido = "r", MensajeErrorDocRide = "p", MensajeErrorDocXmlGenerado = "x", MensajeErrorocFirmado = "f"
            };
            var cliente = new DocumentosNotaCreditoClient();
            var lista = new List<NotaCreditoModel> { Modelo() };
            // In the authorized case the listed model loses its mail error, so reception is the
            // first error left.
            if (autorizado) lista[0].MensajeErrorCorreoEnviado = null;

            cliente.ObtenerErroresDocumentos(lista);

            Assert.Equal(errorLista, lista[0].ErroresDocumentos.Single().TipoError);
            // The single-document call gets a fresh model that keeps its mail error; once
            // authorized, only the reception error is expected.
            Assert.Equal(erroresDocumento, string.Join(",", cliente.ObtenerErroresDocumento(Modelo()).Select(x => x.TipoError)));
            // A null document gives null, not an empty list.
            Assert.Null(cliente.ObtenerErroresDocumento(null));
        }
    }
}
