/*
 * Exercises DocumentosElectronicosClient against a live ApoloData.Context database. The
 * constructor seeds one establishment, point of sale, customer and invoice sequence, plus one
 * priced product for each tax id. Each test builds its models from those seeded ids, calls one
 * client method, and reads the saved rows back through a fresh context. Factura and Item are the
 * shared builders, CrearFactura stores a default invoice, Cambiar forces header states, and Leer
 * queries in a separate context. Several checks assume the rows created first get the lowest ids
 * (product 1, detail 1) and the sequentials from 15 upward.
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
    // Invoices: the company gets an establishment 001 with point of sale 002, the invoice sequence at 15, a customer and
    // one product per tax (the 15 % one is taxed by date: 12 % until March 2024, 15 % from April 2024).
    public class DocumentosElectronicosClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Filled once at the end of the constructor from the saved entities, so each test reuses
        /// the database-generated keys instead of assuming their values.
        /// </summary>
        protected readonly long IdEstablecimiento, IdPuntoVenta, IdPersona, IdSecuencia;
        /// <summary>
        /// Maps a tax id to the product created for it, so Item and CalcularSubtotalProducto can
        /// pick a product by its tax alone; a tax id that was not seeded throws on lookup.
        /// </summary>
        protected readonly Dictionary<long, long> ProductoPorImpuesto = new Dictionary<long, long>();
        /// <summary>
        /// Falls after the cut-over in the dated tax rows, so the tax-6 product resolves to 15 % on
        /// every item and invoice that uses it.
        /// </summary>
        protected static readonly DateTime Fecha = new DateTime(2024, 5, 10);

        /// <summary>
        /// The constructor runs for every test, so each one starts from this seed.
        /// </summary>
        public DocumentosElectronicosClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                // The establishment is saved on its own first because the point of sale and the
                // sequence both need its generated IdEstablecimiento.
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Direccion = "Quito Centro", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, Nombre = "Matriz", FechaCreacion = DateTime.Now });
                context.SaveChanges();
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, Nombre = "Caja", FechaCreacion = DateTime.Now });
                // The customer's Ruc and RazonSocial come back joined as "Ruc RazonSocial" in
                // NombrePersona, and its Correo becomes the invoice's CorreoReceptor.
                var persona = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", Direccion = "Av. Amazonas", Correo = "juan@correo.ec", EsCliente = true, FechaCreacion = DateTime.Now });
                // Saves the point of sale and the customer so their ids exist before the sequence
                // row refers to IdPuntoVenta.
                context.SaveChanges();
                // SecuenciaDocumento 15 is the next number to hand out, so the first invoice gets
                // 001-002-000000015 and the counter then reads 16; tests that set Activo false use
                // this row to make creation fail.
                var secuencia = context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 2, SecuenciaDocumento = 15 });
                // Each pair gives a tax id and a unit price (6→10, 2→5, 3→4, 7→20, 5→50); the
                // expected totals in every test are derived from these prices.
                foreach (var (idImpuesto, precio) in new[] { (6L, 10m), (2L, 5m), (3L, 4m), (7L, 20m), (5L, 50m) })
                {
                    var producto = context.Productos.Add(new Producto { Activo = true, Codigo = "P" + idImpuesto, CodigoAuxiliar = "A" + idImpuesto, Nombre = "Producto " + idImpuesto, Precio = precio, IdEmpresa = Empresa.IdEmpresa, IdImpuesto = idImpuesto, IdTipoArticulo = 1, FechaCreacion = DateTime.Now });
                    // Saved inside the loop because the product's id is needed right away for the
                    // dictionary and its ImpuestoByDate rows.
                    context.SaveChanges();
                    ProductoPorImpuesto[idImpuesto] = producto.IdProducto;
                    // Only the tax-6 product gets an earlier range with IdImpuesto 1, which the
                    // catalog test shows is the 12 % id; dates in that range price it at 12 %.
                    if (idImpuesto == 6)
                        context.ImpuestoByDates.Add(new ImpuestoByDate { Activo = true, IdProducto = producto.IdProducto, IdImpuesto = 1, FechaInicio = new DateTime(2000, 1, 1), FechaFin = new DateTime(2024, 3, 31) });
                    // Taxes 6, 7 and 5 get an open-ended range from the cut-over with their own
                    // id, while 2 and 3 get none and keep the product's plain IdImpuesto.
                    if (idImpuesto != 2 && idImpuesto != 3)
                        context.ImpuestoByDates.Add(new ImpuestoByDate { Activo = true, IdProducto = producto.IdProducto, IdImpuesto = idImpuesto, FechaInicio = new DateTime(2024, 4, 1), FechaFin = new DateTime(2099, 12, 31) });
                }
                // Stores the dated tax rows added in the last loop pass, which no SaveChanges
                // inside the loop covers.
                context.SaveChanges();
                IdEstablecimiento = establecimiento.IdEstablecimiento;
                IdPuntoVenta = puntoVenta.IdPuntoVenta;
                IdPersona = persona.IdPersona;
                IdSecuencia = secuencia.IdSecuenciaDocumento;
            }
        }

        /// <summary>
        /// Descuento is a percentage: Item(6, 2, 10, 10) is 20 before discount and 18 after, a
        /// discount of 2. Fecha is copied to the item so date-based tax lookups see the fixed date.
        /// </summary>
        protected ItemDocumentCabeceraModel Item(long idImpuesto, decimal cantidad, decimal precio, decimal descuento = 0) =>
            new ItemDocumentCabeceraModel { IdProducto = ProductoPorImpuesto[idImpuesto], IdImpuesto = idImpuesto, Cantidad = cantidad, Precio = precio, Descuento = descuento, Descripcion = "Item " + idImpuesto, Fecha = Fecha };

        // 2 x 10 at 15 % with 10 % off, and 1 x 5 at 0 %.
        protected T Factura<T>() where T : DocumentoElectronicoModel, new() => new T
        {
            // Generic so the reimbursement model, which derives from DocumentoElectronicoModel,
            // reuses the same header and items. Items is filled by a collection initializer, so it
            // must already exist on a new T.
            FechaEmision = Fecha, FechaVencimiento = Fecha.AddDays(30), DiasCredito = 30, IdFormaPago = 1, IdEstablecimiento = IdEstablecimiento,
            IdPuntoVenta = IdPuntoVenta, IdPersona = IdPersona, Descripcion = "Venta", Info2Email = "juan@correo.ec",
            Items = { Item(6, 2, 10, 10), Item(2, 1, 5) }
        };

        /// <summary>
        /// Returns only the new id and does not check Exitoso, so callers rely on the default
        /// invoice being valid.
        /// </summary>
        protected long CrearFactura() => new DocumentosElectronicosClient().CrearDocumento(Factura<DocumentoElectronicoModel>()).IdDocumentoCabecera;

        /// <summary>
        /// Loads the header in its own context, applies the change and saves it, which lets tests
        /// set flags such as DocAutorizado or DocAnulado directly on the header row.
        /// </summary>
        protected static void Cambiar(long id, Action<DocumentoCabecera> cambio)
        {
            using (var context = new ApoloData.Context())
            {
                cambio(context.DocumentoCabecera.Find(id));
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Uses a new context for each read so assertions see what was committed, not entities
        /// cached by another context.
        /// </summary>
        protected static T Leer<T>(Func<ApoloData.Context, T> lectura)
        {
            using (var context = new ApoloData.Context())
                return lectura(context);
        }

        [Fact]
        public void CrearDocumento_NumeraConLaSecuenciaYCalculaImpuestosYTotales()
        {
            // The expected values trace as follows: 2 x 10 = 20, minus 10 % = 18 taxed at 15 %
            // gives 2.7 VAT, plus 5 at 0 %. That makes 23 before tax and 25.7 in total.
            var respuesta = new DocumentosElectronicosClient().CrearDocumento(Factura<DocumentoElectronicoModel>());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var factura = Leer(c => c.DocumentoCabecera.Find(respuesta.IdDocumentoCabecera));
            // The sequential is establishment code, point of sale code and the sequence padded to
            // nine digits.
            Assert.Equal("001-002-000000015", factura.Secuencial);
            // Creating the invoice advances the stored sequence by one.
            Assert.Equal(16, Leer(c => c.SecuenciaDocumentos.Find(IdSecuencia).SecuenciaDocumento));
            // ComprobantevSubtotal12 holds the taxed base here even though the rate is 15 %.
            Assert.Equal(18m, factura.ComprobantevSubtotal12);
            Assert.Equal(2.7m, factura.ComprobantevIvatotal);
            Assert.Equal(5m, factura.ComprobantevSubtotal0);
            Assert.Equal(23m, factura.ComprobantevSubtotal);
            Assert.Equal(25.7m, factura.ComprobantevTotal);
            // Product 1 is the tax-6 product, the first one seeded; its detail stores the discount
            // amount 2, not the 10 % rate.
            Assert.Equal(2m, Leer(c => c.DocumentoDetalles.Single(d => d.IdProducto == 1).ValorDescuento));
        }

        [Fact]
        public void CrearDocumentoApi_TotalesDeLosItems()
        {
            var modelo = Factura<DocumentoElectronicoModel>();
            // Drops the discount so the taxed line is a full 20.
            modelo.Items[0].Descuento = 0;
            // Adds a no-VAT line of 4, so totals become 20 + 5 + 4 = 29 before tax, 3 VAT, 32 in
            // all, with 4 reported separately as SubtotalNoIva.
            modelo.Items.Add(Item(3, 1, 4));

            // The API variant takes the user id both in the constructor and in the call.
            var respuesta = new DocumentosElectronicosClient(IdUsuario).CrearDocumentoApi(modelo, IdUsuario);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var factura = Leer(c => c.DocumentoCabecera.Find(respuesta.IdDocumentoCabecera));
            Assert.Equal(32m, factura.ComprobantevTotal);
            Assert.Equal(3m, factura.ComprobantevIvatotal);
            Assert.Equal((29m, 4m), (factura.ComprobantevSubtotal, factura.ComprobantevSubtotalNoIva));
        }

        /// <summary>
        /// Each row removes or corrupts one piece of the default invoice and gives the exact
        /// message expected. Some messages end in a trailing space, which must match as written.
        /// </summary>
        [Theory]
        [InlineData("fecha", "Verifique que la fecha de emisión sea correcta. ")]
        [InlineData("dias", "Verifique que los días de crédito sean correctos.")]
        [InlineData("formaPago", "Verifique que la forma de pago sea correcta.")]
        [InlineData("establecimiento", "Verifique que el establecimiento sea el correcto.")]
        [InlineData("puntoVenta", "Verifique que el punto de venta sea el correcto.")]
        [InlineData("items", "Factura debe tener al menos un item agregado. ")]
        [InlineData("puntoVentaOtro", null)]
        [InlineData("sinSecuencia", "Error, la secuencia no se encuentra registrada.")]
        public void CrearDocumento_DatosIncompletos_NoLoCrea(string falta, string mensaje)
        {
            var modelo = Factura<DocumentoElectronicoModel>();
            switch (falta)
            {
                // A default DateTime counts as a missing issue date.
                case "fecha": modelo.FechaEmision = new DateTime(); break;
                case "dias": modelo.DiasCredito = 0; break;
                case "formaPago": modelo.IdFormaPago = null; break;
                case "establecimiento": modelo.IdEstablecimiento = 0; break;
                case "puntoVenta": modelo.IdPuntoVenta = null; break;
                case "items": modelo.Items.Clear(); break;
                case "puntoVentaOtro": modelo.IdPuntoVenta = 99; break; // the sequence lookup reads the point of sale before its check: the message is the exception's
                // Deactivates the seeded sequence row so no active sequence matches the
                // establishment and point of sale.
                case "sinSecuencia": using (var c = new ApoloData.Context()) { c.SecuenciaDocumentos.Find(IdSecuencia).Activo = false; c.SaveChanges(); } break;
            }

            var respuesta = new DocumentosElectronicosClient().CrearDocumento(modelo);

            Assert.False(respuesta.Exitoso);
            // A null expected message makes this compare the message with itself, so only the
            // failure and the empty table are checked for that row.
            Assert.Equal(mensaje ?? respuesta.Mensaje, respuesta.Mensaje);
            // No header row may remain, so validation and sequence failures must stop before
            // anything is saved.
            Assert.Equal(0, Leer(c => c.DocumentoCabecera.Count()));
        }

        [Fact]
        public void EditarDocumento_CambiaItemsYRecalcula()
        {
            var id = CrearFactura();
            // Loads the stored invoice back into a model so the edit carries the existing detail
            // ids.
            var modelo = new DocumentosElectronicosClient().GetDatosDocumentElectronico(id);
            // Removing the 0 % line from the model means the edit must deactivate its stored
            // detail.
            modelo.Items.RemoveAll(i => i.IdImpuesto == 2);
            // Adds 3 x 4 = 12 of no-VAT goods: the 0 % base drops to 0, the no-VAT base becomes 12
            // and the subtotal becomes 18 + 12 = 30.
            modelo.Items.Add(Item(3, 3, 4));

            var respuesta = new DocumentosElectronicosClient().EditarDocumento(modelo);

            Assert.True(respuesta.Exitoso);
            var factura = Leer(c => c.DocumentoCabecera.Find(id));
            Assert.Equal(0m, factura.ComprobantevSubtotal0);
            Assert.Equal(12m, factura.ComprobantevSubtotalNoIva);
            Assert.Equal(30m, factura.ComprobantevSubtotal);
            // The detail for the removed line stays in the table but inactive, leaving the tax-6
            // line and the new one active.
            Assert.Equal(2, Leer(c => c.DocumentoDetalles.Count(d => d.Activo)));
        }

        [Fact]
        public void EliminarItemDocumento_LoDesactiva()
        {
            CrearFactura();

            // Detail 1 is the first line of the invoice just created; deleting it only clears
            // Activo.
            Assert.True(new DocumentosElectronicosClient().EliminarItemDocumento(1).Exitoso);
            Assert.False(Leer(c => c.DocumentoDetalles.Find(1L).Activo));
            // An id with no row returns a failure message instead of throwing.
            Assert.Equal("No se encontro item.", new DocumentosElectronicosClient().EliminarItemDocumento(99).Mensaje);
        }

        [Fact]
        public void AnularDocumentoElectronicos_LoAnula()
        {
            var id = CrearFactura();

            Assert.True(new DocumentosElectronicosClient().AnularDocumentoElectronicos(id).Exitoso);
            var factura = Leer(c => c.DocumentoCabecera.Find(id));
            Assert.True(factura.DocAnulado);
            // Voiding records the modifying user name on the header.
            Assert.Equal("usuario@empresa.ec", factura.UsuarioModificacion);
            // A missing id fails without throwing.
            Assert.False(new DocumentosElectronicosClient().AnularDocumentoElectronicos(99).Exitoso);
        }

        [Fact]
        public void AnularDocumentosElectronicos_AnulaLosIndicados()
        {
            var ids = new[] { CrearFactura(), CrearFactura(), CrearFactura() };

            Assert.True(new DocumentosElectronicosClient().AnularDocumentosElectronicos(ids.Take(2).ToArray()).Exitoso);
            // Ordering by id matches creation order, so only the first two invoices passed in are
            // voided.
            Assert.Equal(new[] { true, true, false }, Leer(c => c.DocumentoCabecera.OrderBy(d => d.IdDocumentoCabecera).Select(d => d.DocAnulado).ToArray()));
        }

        [Fact]
        public void AplicarCobro_LoMarcaCobrado()
        {
            var id = CrearFactura();

            Assert.True(new DocumentosElectronicosClient().AplicarCobro(id).Exitoso);
            // Collecting sets DocCobrado on the header.
            Assert.True(Leer(c => c.DocumentoCabecera.Find(id).DocCobrado));
            Assert.Equal("No existe documento electronico.", new DocumentosElectronicosClient().AplicarCobro(99).Mensaje);
        }

        // Four invoices: emitted (authorized), pending, voided, collected; the pending one also has a signing error, so it is
        // no longer among the pending.
        private void CuatroFacturas()
        {
            // The four invoices take sequentials 15, 16, 17 and 18 in order, which the listing
            // tests match by their last two digits.
            var ids = Enumerable.Range(0, 4).Select(_ => CrearFactura()).ToArray();
            Cambiar(ids[0], d => d.DocAutorizado = true);
            Cambiar(ids[1], d => d.MensajeErrorocFirmado = "Certificado caducado");
            Cambiar(ids[2], d => d.DocAnulado = true);
            // Collected invoices are also authorized, so the collected one must not be counted
            // again as emitted.
            Cambiar(ids[3], d => { d.DocAutorizado = true; d.DocCobrado = true; });
        }

        /// <summary>
        /// Each selection is expected to return exactly the sequentials listed, joined by commas in
        /// ascending order; an empty string means no document matches.
        /// </summary>
        [Theory]
        [InlineData("Documentos Emitidos", "15")]
        [InlineData("Documentos Pendientes", "")]
        [InlineData("Documentos Anulados", "17")]
        [InlineData("Documentos Cobrados", "18")]
        [InlineData("Todos", "15,16,17,18")]
        public void ListarDocumentosElectronicosApi_PorSeleccion(string seleccion, string secuenciales)
        {
            CuatroFacturas();

            var lista = new DocumentosElectronicosClient(IdUsuario).ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel { TipoSeleccion = seleccion, Desde = Fecha, Hasta = Fecha, IdPersona = IdPersona, IdTipoDocumento = 2 }, IdUsuario);

            // Substring(15) keeps the last two characters of the 17-character sequential, so
            // "001-002-000000016" yields "16".
            Assert.Equal(secuenciales, string.Join(",", lista.Documentos.Select(d => d.Secuencial.Substring(15)).OrderBy(s => s)));
            // Listed documents come with their items loaded; each invoice has two.
            Assert.All(lista.Documentos, d => Assert.Equal(2, d.Items.Count));
        }

        [Fact]
        public void GetConteoDocumentos_CuentaPorGrupo()
        {
            CuatroFacturas();
            var cliente = new DocumentosElectronicosClient();
            // An empty filter returns all four invoices for the user.
            var documentos = cliente.ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel(), IdUsuario).Documentos;

            var conteo = cliente.GetConteoDocumentos(documentos);

            // The counts are one each for emitted (authorized and not collected), voided,
            // collected and signing error. No document is counted as not sent, since the
            // unauthorized one also has an error.
            Assert.Equal(new[] { 1, 0, 1, 1, 1 }, new[] { conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsCobrados, conteo.NumDocsErrores });
            // Filtering by Codigo finds invoice 16, and its only error entry carries the signing
            // message set in CuatroFacturas.
            Assert.Equal("Certificado caducado", cliente.ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel { Codigo = "001-002-000000016" }, IdUsuario).Documentos.Single().ErroresDocumentos.Single().Error);
        }

        [Fact]
        public void ListarDocumentosElectronicos_AutorizadosSinCobrarNiAnular()
        {
            CuatroFacturas();

            // Only invoice 15 is authorized without being collected or voided, so it is the single
            // result.
            var lista = new DocumentosElectronicosClient().ListarDocumentosElectronicos(Fecha, Fecha, IdUsuario);

            Assert.Equal("001-002-000000015", lista.Single().Secuencial);
            Assert.Equal(25.7m, lista.Single().ComprobantevTotal);
        }

        [Fact]
        public void ListarDocumentosElectronicosCreditoYDebito_NotasAutorizadas()
        {
            using (var context = new ApoloData.Context())
            {
                // The builder sets FechaCobrado only when total is 2, so one authorized credit
                // note counts as already collected.
                Func<bool, decimal, NotaCreditoCabecera> credito = (autorizada, total) => new NotaCreditoCabecera { Activo = true, IdEmpresa = Empresa.IdEmpresa, DocAutorizado = autorizada, ComprobantevTotal = total, FechaEmision = Fecha, FechaCobrado = total == 2 ? Fecha : (DateTime?)null };
                Func<bool, decimal, NotaDebitoCabecera> debito = (cobrada, total) => new NotaDebitoCabecera { Activo = true, IdEmpresa = Empresa.IdEmpresa, DocAutorizado = true, DocCobrado = cobrada, ComprobantevTotal = total, FechaEmision = Fecha };
                // Of the three credit notes, only the 11.5 one is authorized with no FechaCobrado,
                // which is the one expected back.
                context.NotaCreditoCabeceras.AddRange(new[] { credito(true, 11.5m), credito(false, 1), credito(true, 2) });
                // The debit note of 1 is collected, so only the uncollected 23 one should be
                // listed.
                context.NotaDebitoCabeceras.AddRange(new[] { debito(false, 23m), debito(true, 1) });
                context.SaveChanges();
            }
            var cliente = new DocumentosElectronicosClient();

            Assert.Equal(11.5m, cliente.ListarDocumentosElectronicosCredito(Fecha, Fecha, IdUsuario).Single().ComprobantevTotal);
            // Null bounds are expected to return the note without applying a date filter.
            Assert.Equal(23m, cliente.ListarDocumentosElectronicosDebito(null, null, IdUsuario).Single().ComprobantevTotal);
            // A range starting the day after the issue date excludes the note, so the date range
            // applies to FechaEmision.
            Assert.Empty(cliente.ListarDocumentosElectronicosDebito(Fecha.AddDays(1), Fecha.AddDays(1), IdUsuario));
        }

        [Fact]
        public void ObtenerErroresDocumentoYDocumentos_SoloLosDePasosFallidos()
        {
            var cliente = new DocumentosElectronicosClient();
            // Every step flag is set to fail except DocEnviar, whose mail error is never reported
            // in these checks.
            Func<bool?, DocumentoElectronicoModel> documento = autorizado => new DocumentoElectronicoModel { DocAutorizado = autorizado, MensajeErrorDocAutorizado = "NO AUTORIZADO",
                DocFirmado = false, MensajeErrorocFirmado = "Firma", DocRecibido = false, MensajeErrorDocRecibido = "DEVUELTA", DocEnviar = true, MensajeErrorCorreoEnviado = "Correo" };

            // Errors come in a fixed order: authorization, reception, then signing.
            Assert.Equal(new[] { "Autorización Documento", "Recepción Documento", "Error firma documento" }, cliente.ObtenerErroresDocumento(documento(false)).Select(e => e.TipoError));
            // An authorized document reports only the reception error, even though DocFirmado is
            // still false.
            Assert.Equal(new[] { "Recepción Documento" }, cliente.ObtenerErroresDocumento(documento(true)).Select(e => e.TipoError));
            // A null document yields an empty list rather than an exception.
            Assert.Empty(cliente.ObtenerErroresDocumento(null));
            var lista = new List<DocumentoElectronicoModel> { documento(null), new DocumentoElectronicoModel { DocRide = false, MensajeErrorDocRide = "Sin logo" } };
            // Fills ErroresDocumentos on each model in place instead of returning a list.
            cliente.ObtenerErroresDocumentos(lista);
            Assert.Equal(new[] { "Recepción Documento", "Error firma documento" }, lista[0].ErroresDocumentos.Select(e => e.TipoError));
            // A failed RIDE step is reported as "Error Ride" with no other entries.
            Assert.Equal("Error Ride", lista[1].ErroresDocumentos.Single().TipoError);
        }

        /// <summary>
        /// Columns are tax id, date, discount %, expected tax type, base, VAT and discount, always
        /// for quantity 2. For example, tax 7 at 20 gives 40, less 10 % = 36, and 5 % VAT = 1.8.
        /// </summary>
        [Theory]
        [InlineData(6, "2024-05-10", 0, "15%", 20, 3, 0)]
        [InlineData(6, "2024-05-10", 10, "15%", 18, 2.7, 2)]
        [InlineData(6, "2024-03-15", 0, "12%", 20, 2.4, 0)]
        [InlineData(7, "2024-05-10", 10, "5%", 36, 1.8, 4)]
        [InlineData(5, "2024-05-10", 0, "8%", 100, 8, 0)]
        [InlineData(2, "2024-05-10", 10, "0%", 9, 0, 1)]
        [InlineData(3, "2024-05-10", 0, "NO", 8, 0, 0)]
        [InlineData(6, "2100-01-05", 0, "15%", 20, 3, 0)]
        public void CalcularSubtotalProducto_PorImpuestoYDescuento(long idImpuesto, string fecha, decimal descuento, string tipo, decimal subtotal, decimal iva, decimal totalDescuento)
        {
            var peticion = new DocumentoElectronicoSubtotalesPeticion { IdProducto = ProductoPorImpuesto[idImpuesto], Cantidad = 2, PorcentajeDescuento = descuento, Fecha = DateTime.Parse(fecha) };

            var respuesta = new DocumentosElectronicosClient().CalcularSubtotalProducto(peticion, Empresa.IdEmpresa);

            Assert.Equal(tipo, respuesta.TipoImpuesto);
            // ImpuestoAplica reports the general rate in force on the date, independent of the
            // product's own tax.
            Assert.Equal(fecha.StartsWith("2024-03") ? "12%" : "15%", respuesta.ImpuestoAplica);
            Assert.Equal(subtotal, respuesta.SubtotalItem);
            // VAT is split into separate 15 %, 5 % and 8 % fields, so the three are summed to
            // compare one figure.
            Assert.Equal(iva, respuesta.SubtotalItemIva + respuesta.SubtotalItemIva5 + respuesta.SubtotalItemIva8);
            Assert.Equal(totalDescuento, respuesta.TotalDescuentoItem);
        }

        [Fact]
        public void CalcularTotalesItems_SumaPorImpuesto()
        {
            var items = new List<ItemDocumentCabeceraModel> { Item(6, 2, 10), Item(2, 1, 5), Item(3, 1, 4), Item(5, 1, 50) };
            // ValorDescuento 10 on the 2 x 10 line is expected to give a discount of 2 and a base
            // of 18, so it acts as a percentage here.
            items[0].ValorDescuento = 10;

            var totales = new DocumentosElectronicosClient().CalcularTotalesItems(items, Empresa.IdEmpresa);

            Assert.Equal("IVA 15%", totales.SimboloIVA);
            Assert.Equal(new[] { 18m, 2.7m, 5m, 4m, 50m, 4m, 2m }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.SubtotalItemsMasIva8, totales.SubtotalItemsIva8, totales.TotalDescuento });
            // The total is 18 + 5 + 4 + 50 in bases plus 2.7 + 4 in VAT, which makes 83.7.
            Assert.Equal(83.7m, totales.TotalDocumentoElectronico);
        }

        [Fact]
        public void CalcularTotalesItems_SinIvaConDescuentoYProductoInexistente()
        {
            var sinIva = Item(3, 1, 4);
            // A 10 % discount on the no-VAT line of 4 leaves 3.6, which is both that base and the
            // whole total.
            sinIva.ValorDescuento = 10;
            var inexistente = Item(2, 1, 5);
            inexistente.IdProducto = 99;

            var totales = new DocumentosElectronicosClient().CalcularTotalesItems(new List<ItemDocumentCabeceraModel> { sinIva }, Empresa.IdEmpresa);

            Assert.Equal((3.6m, 3.6m), (totales.SubtotalItemsNoGrabaIva, totales.TotalDocumentoElectronico));
            // One item whose product does not exist makes the whole calculation fail, in both the
            // plain and the API variant.
            Assert.False(new DocumentosElectronicosClient().CalcularTotalesItems(new List<ItemDocumentCabeceraModel> { Item(2, 1, 5), inexistente }, Empresa.IdEmpresa).Exitoso);
            Assert.False(new DocumentosElectronicosClient(IdUsuario).CalcularTotalesItemsApi(new List<ItemDocumentCabeceraModel> { Item(2, 1, 5), inexistente }, IdUsuario).Exitoso);
        }

        [Fact]
        public void CalcularTotalesItemsApi_ConElUsuarioDeLaApi()
        {
            var totales = new DocumentosElectronicosClient(IdUsuario).CalcularTotalesItemsApi(new List<ItemDocumentCabeceraModel> { Item(6, 2, 10, 10), Item(7, 1, 20) }, IdUsuario);

            // The 5 % base of 20 carries 1 of VAT, and the discount of 2 comes only from the tax-6
            // line.
            Assert.Equal(new[] { 18m, 2.7m, 20m, 1m, 2m }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsMasIva5, totales.SubtotalItemsIva5, totales.TotalDescuento });
            Assert.Equal(41.7m, totales.TotalDocumentoElectronico);
        }

        [Fact]
        public void CrearPersona_DesdeLaFactura()
        {
            var cliente = new DocumentosElectronicosClient();
            var persona = new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 1, Ruc = "1790011122001", RazonSocial = "COMERCIAL ANDINA", Direccion = "Cuenca", Correo = "andina@correo.ec", EsCliente = true };

            var respuesta = cliente.CrearPersona(persona);

            Assert.True(respuesta.Exitoso);
            // NombrePersona joins the identification and the business name with a space.
            Assert.Equal("1790011122001 COMERCIAL ANDINA", respuesta.NombrePersona);
            // The new person is assigned to the test company.
            Assert.Equal(Empresa.IdEmpresa, Leer(c => c.Personas.Find(respuesta.IdPersona).IdEmpresa));
            // Creating the same person again is rejected as a duplicate.
            Assert.Equal("La persona ya se encuentra registrada.", cliente.CrearPersona(persona).Mensaje);
        }

        /// <summary>
        /// Files are read from a fixed folder per extension, named by the header's ClaveAccesoXML.
        /// </summary>
        [Theory]
        [InlineData("xml", "C:\\PruebasFacturacion\\documentosautorizados\\")]
        [InlineData("pdf", "C:\\PruebasFacturacion\\pdf\\")]
        public void DownloadFile_LeeElArchivoDelDocumento(string extension, string carpeta)
        {
            var id = CrearFactura();
            Cambiar(id, d => d.ClaveAccesoXML = "1005202401");
            var archivo = carpeta + "1005202401." + extension;
            // The file is written in advance so the download has something to read; finally
            // removes it even if an assertion fails.
            File.WriteAllText(archivo, "contenido " + extension);
            try
            {
                var descarga = new DocumentosElectronicosClient().DownloadFile(id, extension);

                Assert.Equal("contenido " + extension, System.Text.Encoding.UTF8.GetString(descarga.Datos));
                // Ruta holds only the file name, not the folder.
                Assert.Equal("1005202401." + extension, descarga.Ruta);
            }
            finally { File.Delete(archivo); }
            // Once the file is gone, the download returns null instead of throwing.
            Assert.Null(new DocumentosElectronicosClient().DownloadFile(id, extension));
        }

        [Fact]
        public void GetDatosReporteDocumentosElectronicos_DatosDelRide()
        {
            var id = CrearFactura();

            new DocumentosElectronicosClient().GetDatosReporteDocumentosElectronicos(out ReporteDocumentoElectronico reporte, id, IdUsuario);

            Assert.Equal("JUAN PEREZ", reporte.Par_RazonSocialComprador);
            Assert.Equal("001-002-000000015", reporte.Par_Secuencial);
            // The percentage is printed without a % sign.
            Assert.Equal("15", reporte.Par_PorcentajeIVA);
            // Par_EmpresaEstablecimiento carries the establishment's address.
            Assert.Equal("Quito Centro", reporte.Par_EmpresaEstablecimiento);
            // The issue date is formatted day/month/year.
            Assert.Equal("10/05/2024", reporte.Par_FechaEmision);
            // This is the text the report shows for IdFormaPago 1.
            Assert.Equal("SIN UTILIZACION DEL SISTEMA FINANCIERO", reporte.Par_FormaPago);
            // Detail lines keep the invoice's item order and show each product's Codigo.
            Assert.Equal(new[] { "P6", "P2" }, reporte.DetalleDocumentoElectronico.Select(d => d.CodPrincipal));
            // Line totals are the discounted base, formatted with two decimals.
            Assert.Equal("18.00", reporte.DetalleDocumentoElectronico[0].Total);
            // Par_Total uses the current culture's currency format.
            Assert.Equal(25.7m.ToString("C2"), reporte.Par_Total);
        }

        [Fact]
        public void GetDatosDocumentElectronico_LeeLaFacturaYSusItems()
        {
            var id = CrearFactura();

            var factura = new DocumentosElectronicosClient().GetDatosDocumentElectronico(id);

            Assert.Equal("001-002-000000015", factura.Secuencial);
            Assert.Equal("juan@correo.ec", factura.CorreoReceptor);
            Assert.Equal("1712345678 JUAN PEREZ", factura.NombrePersona);
            Assert.Equal(25.7m, factura.ComprobantevTotal);
            // Item totals are after discount and before VAT: 18 and 5.
            Assert.Equal(new[] { 18m, 5m }, factura.Items.Select(i => i.Total));
            // Once the company is marked inactive the invoice still loads, with no company address.
            DatosEmpresa.Guardar(c => c.Empresas.Find(Empresa.IdEmpresa).Activo = false);
            Assert.Null(new DocumentosElectronicosClient().GetDatosDocumentElectronico(id).DireccionMatriz);
        }

        /// <summary>
        /// Builds a reimbursement invoice from the default invoice plus the provider's
        /// identification. It adds one supporting voucher whose number is split into establishment,
        /// point of emission and sequential, with a base of 100 and a retained amount of 15.
        /// </summary>
        private DocumentoElectronicoFacturadorModel Reembolso()
        {
            var modelo = Factura<DocumentoElectronicoFacturadorModel>();
            modelo.IdTipoTipoPersona = 1; modelo.IdTipoIdentificacion = 1; modelo.IDProvReembolso = "1790011122001";
            modelo.Establecimiento = "003"; modelo.PuntoEmision = "001"; modelo.NumSecuencialDocObjetoRetencion = "000000123";
            modelo.FechaEmisionDocumentoObjetoRetencio = Fecha.AddDays(-5);
            modelo.Items2.Add(new ItemDocumentoDetalleRetencionModel { IdCodigoRetencion = 6, BaseImponible = 100, TotalRetenido = 15, DescripcionCodigo = "Hospedaje" });
            return modelo;
        }

        [Fact]
        public void CrearDocumentoReembolso_GuardaItemsYComprobantes()
        {
            var respuesta = new DocumentosElectronicosClient().CrearDocumentoReembolso(Reembolso());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var factura = Leer(c => c.DocumentoFacturaReembolsoCabeceras.Find(respuesta.IdDocumentoCabecera));
            // The reimbursement invoice takes its sequential from the same seeded sequence.
            Assert.Equal("001-002-000000015", factura.Secuencial);
            Assert.Equal(25.7m, factura.ComprobantevTotal);
            Assert.Equal("1790011122001", factura.ProvReembolso);
            var comprobante = Leer(c => c.DocumentoFacturaReembolsoDetalleComprobantes.Single());
            // The stored voucher number joins the three parts with dashes.
            Assert.Equal("003-001-000000123", comprobante.Comprobante);
            // The voucher's TotalRetenido is stored as TotalImpuestoReembolso.
            Assert.Equal(15m, comprobante.TotalImpuestoReembolso);
        }

        [Fact]
        public void EditarDocumentoReembolso_ActualizaItemsYComprobantes()
        {
            var modelo = Reembolso();
            var id = new DocumentosElectronicosClient().CrearDocumentoReembolso(modelo).IdDocumentoCabecera;
            modelo = Reembolso();
            modelo.IdDocumentoCabecera = id;
            // Detail ids 1 and 2 point at the rows saved by the create call, so the edit updates
            // them instead of adding new ones. Quantity 3 gives 30, less 10 % = 27.
            modelo.Items[0].IdDocumentoDetalle = 1; modelo.Items[0].Cantidad = 3;
            modelo.Items[1].IdDocumentoDetalle = 2;
            // Giving the voucher its stored id updates its number and amount in place, so a single
            // voucher row remains.
            modelo.Items2[0].IdDocumentoDetalleRetencion = 1; modelo.Items2[0].Comprobante = "003-001-000000124"; modelo.Items2[0].TotalRetenido = 12;

            var respuesta = new DocumentosElectronicosClient().EditarDocumentoReembolso(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var factura = Leer(c => c.DocumentoFacturaReembolsoCabeceras.Find(id));
            Assert.Equal(27m, factura.ComprobantevSubtotal12);
            // The total is 27 + 5 in bases plus 27 x 15 % = 4.05 of VAT, which makes 36.05.
            Assert.Equal(36.05m, factura.ComprobantevTotal);
            Assert.Equal(3m, Leer(c => c.DocumentoFacturaReembolsoDetalles.Find(1L).Cantidad));
            Assert.Equal("003-001-000000124", Leer(c => c.DocumentoFacturaReembolsoDetalleComprobantes.Single().Comprobante));
            modelo.IdDocumentoCabecera = 99;
            // An unknown header id is rejected with a message.
            Assert.Equal("Error, el documento no se encuentra registrado.", new DocumentosElectronicosClient().EditarDocumentoReembolso(modelo).Mensaje);
        }

        [Fact]
        public void GetDatosReporteDocumentosReembolsoElectronicos_ConSusComprobantes()
        {
            var id = new DocumentosElectronicosClient().CrearDocumentoReembolso(Reembolso()).IdDocumentoCabecera;

            new DocumentosElectronicosClient().GetDatosReporteDocumentosReembolsoElectronicos(out ReporteFacturadorDocumentoElectronico reporte, id, IdUsuario);

            Assert.Equal("JUAN PEREZ", reporte.Par_RazonSocialComprador);
            Assert.Equal(2, reporte.DetalleDocumentoElectronico.Count);
            // Voucher rows reuse report columns: Cantidad holds the voucher number, Descuento the
            // tax label, PorcentajeDescuento the retained amount and ValorIva0 the description.
            Assert.Equal(new[] { "003-001-000000123", "IVA 15%", "15.00", "Hospedaje" }, reporte.Comprobantes.Select(c => new[] { c.Cantidad, c.Descuento, c.PorcentajeDescuento, c.ValorIva0 }).Single());
            Assert.Equal(25.7m.ToString("C2"), reporte.Par_Total);
        }

        [Fact]
        public void GetDatosReporteDocumentosReembolsoElectronicos_TresDecimales_SoloLosImportesConSimbolo()
        {
            var id = new DocumentosElectronicosClient().CrearDocumentoReembolso(Reembolso()).IdDocumentoCabecera;
            // Sets the company to three decimals after the document is created, so only the report
            // formatting changes.
            using (var context = new ApoloData.Context()) { context.Empresas.Find(Empresa.IdEmpresa).NumDecimales = 3; context.SaveChanges(); }

            new DocumentosElectronicosClient().GetDatosReporteDocumentosReembolsoElectronicos(out ReporteFacturadorDocumentoElectronico reporte, id, IdUsuario);

            var detalle = reporte.DetalleDocumentoElectronico[0];
            // Quantity and discount percentage are printed with three decimals and no symbol; the
            // unit price gets a "$ " prefix.
            Assert.Equal((2m.ToString("N3"), 10m.ToString("N3"), "$ " + 10m.ToString("N3")), (detalle.Cantidad, detalle.PorcentajeDescuento, detalle.PrecioUnitario));
        }

        // The invoice plus 1 x 20 at 5 % and 1 x 50 at 8 %: bases 18 + 5 + 20 + 50, VAT 2.7 + 1 + 4.
        [Fact]
        public void CrearEditarYReembolso_SubtotalesConLasBasesDel5YDel8()
        {
            var cliente = new DocumentosElectronicosClient();
            var factura = Factura<DocumentoElectronicoModel>();
            // Adds one line at 5 % (20, VAT 1) and one at 8 % (50, VAT 4) to the default invoice.
            factura.Items.AddRange(new[] { Item(7, 1, 20), Item(5, 1, 50) });
            var reembolso = Reembolso();
            reembolso.Items.AddRange(new[] { Item(7, 1, 20), Item(5, 1, 50) });
            var id = cliente.CrearDocumento(factura).IdDocumentoCabecera;
            var idReembolso = cliente.CrearDocumentoReembolso(reembolso).IdDocumentoCabecera;
            // Creates a separate invoice and reloads it so the same two lines can be added through
            // EditarDocumento.
            var editada = new DocumentosElectronicosClient().GetDatosDocumentElectronico(CrearFactura());
            editada.Items.AddRange(new[] { Item(7, 1, 20), Item(5, 1, 50) });
            new DocumentosElectronicosClient().EditarDocumento(editada);

            // The expected values are subtotal and SubSinImpuesto, both 18 + 5 + 20 + 50 = 93, and
            // total 93 + 2.7 + 1 + 4 = 100.7. Creation, editing and reimbursement must all include
            // the 5 % and 8 % bases.
            var esperado = new decimal?[] { 93m, 93m, 100.7m };
            Func<DocumentoCabecera, decimal?[]> totales = d => new decimal?[] { d.ComprobantevSubtotal, d.ComprobantevSubSinImpuesto, d.ComprobantevTotal };
            Assert.Equal(esperado, Leer(c => totales(c.DocumentoCabecera.Find(id))));
            Assert.Equal(esperado, Leer(c => totales(c.DocumentoCabecera.Find(editada.IdDocumentoCabecera))));
            var r = Leer(c => c.DocumentoFacturaReembolsoCabeceras.Find(idReembolso));
            Assert.Equal(esperado, new decimal?[] { r.ComprobantevSubtotal, r.ComprobantevSubSinImpuesto, r.ComprobantevTotal });
        }

        [Fact]
        public void GetIdImpuestosList_IdsDelCatalogo()
        {
            var ids = new DocumentosElectronicosClient().getIdImpuestosList();

            // Expected catalog ids, in order: 12 %, 0 %, no VAT, 8 %, 5 %, 14 % and 15 %. These
            // are the tax ids the seed uses.
            Assert.Equal(new[] { 1L, 2, 3, 5, 7, 4, 6 }, new[] { ids.IdImpuestoIva12, ids.IdImpuestoIva0, ids.IdImpuestoNoIva, ids.IdImpuestoIva8, ids.IdImpuestoIva5, ids.IdImpuestoIva14, ids.IdImpuestoIva15 });
        }
    }
}
