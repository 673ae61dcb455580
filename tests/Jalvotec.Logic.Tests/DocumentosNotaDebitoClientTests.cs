/*
 * Tests the debit note client against a test database. The constructor adds an establishment, two
 * points of sale, a customer and three products, plus a debit note sequence that starts at 5 on
 * one point only. It keeps their ids in fields because its context is closed when it ends. Helpers
 * build a standard note, create it through the client, or change header flags straight in the
 * database to put a note into a known state. Most tests then open a new context to check what the
 * client stored, including whether the sequence moved.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.DocumentosNotaDebito;
using Jalvotec.Models;
using Jalvotec.Models.DocumentosElectronicosNotaDebito;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Debit notes: the company's establishment 001, its point of sale 001 with the debit note sequence at 5 and 002 without
    // one, a customer, and three products: IVA 12%, IVA 0% and NO OBJETO DE IVA.
    public class DocumentosNotaDebitoClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Every note built by Nota gets this emission date, so the listing tests can ask for
        /// exactly one day and find all the notes they created.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2024, 2, 20);
        /// <summary>
        /// These are filled once in the constructor and used by every helper and test;
        /// idPuntoSinSecuencia is the point of sale that gets no sequence row.
        /// </summary>
        private readonly long idTipoNotaDebito, idEstablecimiento, idPuntoVenta, idPuntoSinSecuencia, idPersona, idIva12, idIva0, idNoObjeto;

        public DocumentosNotaDebitoClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                // The document type is looked up by its name, so the seeded document types must
                // already hold a row with this exact name, accents included.
                var tipo = context.TipoDocumentos.First(x => x.Nombre == "Nota de débito");
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Nombre = "Matriz", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                // Saved here so the establishment has its generated id before the two points of
                // sale refer to it.
                context.SaveChanges();
                var punto = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "001", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                var puntoSinSecuencia = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = DateTime.Now });
                var persona = context.Personas.Add(new Persona { Activo = true, EsCliente = true, Ruc = "1712345678001", RazonSocial = "COMERCIAL ANDINA", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, FechaCreacion = DateTime.Now });
                var iva12 = context.Productos.Add(Producto("Intereses", 10M, 1));
                var iva0 = context.Productos.Add(Producto("Libros", 5M, 2));
                var noObjeto = context.Productos.Add(Producto("Multa", 4M, 3));
                // This save gives the points of sale, customer and products their ids; the
                // sequence row below needs the point of sale id, so it must come after this save.
                context.SaveChanges();
                // Only point 001 gets a sequence. Its value 5 is the number the first note takes,
                // which is why created notes read 001-001-000000005.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdTipoDocumento = tipo.IdTipoDocumento, SecuenciaDocumento = 5 });
                context.SaveChanges();
                idTipoNotaDebito = tipo.IdTipoDocumento; idEstablecimiento = establecimiento.IdEstablecimiento; idPuntoVenta = punto.IdPuntoVenta; idPuntoSinSecuencia = puntoSinSecuencia.IdPuntoVenta;
                idPersona = persona.IdPersona; idIva12 = iva12.IdProducto; idIva0 = iva0.IdProducto; idNoObjeto = noObjeto.IdProducto;
            }
        }

        /// <summary>
        /// The last argument is the tax id, 1, 2 or 3, matching the three products in the class
        /// comment. PrecioManual starts false, and one subtotal test turns it on for the 12%
        /// product.
        /// </summary>
        private Producto Producto(string nombre, decimal precio, long idImpuesto) => new Producto
        {
            Activo = true, Nombre = nombre, Codigo = nombre, Precio = precio, IdImpuesto = idImpuesto, IdEmpresa = Empresa.IdEmpresa, IdTipoArticulo = 1, IdUnidadMedida = 1, PrecioManual = false, FechaCreacion = DateTime.Now
        };

        // A debit note for 100 of interest on invoice 001-001-000000010: one line of 2 x 10 with 10% off, and one given by its subtotal.
        private NotaDebitoModel Nota(long idImpuesto = 1) => new NotaDebitoModel
        {
            IdPersona = idPersona, IdEstablecimiento = idEstablecimiento, IdPuntoVenta = idPuntoVenta, IdImpuesto = idImpuesto, FechaEmision = Fecha,
            Descripcion = "Intereses por mora", SecuencialComprobanteRelacionado = "001-001-000000010", DocumentoModificaRazonModificacion = "Intereses por mora",
            DocumentoModificaValorModificacion = 100M, ComprobantevTotal = 112M, Info2Email = "cliente@andina.ec",
            Items = new List<ItemNotaDebitoModel> { new ItemNotaDebitoModel { IdProducto = idIva12, Cantidad = 2, Precio = 10M, Descuento = 0.1M }, new ItemNotaDebitoModel { IdProducto = idIva0, Precio = 5M, Subtotal = 15M } }
        };

        /// <summary>
        /// Every call uses the default note on point 001, so it takes the next sequence number: the
        /// first call in a test gets 5, the second 6, and so on.
        /// </summary>
        private long Crear() => new DocumentosNotaDebitoClient().CrearNotaDebito(Nota()).IdNotaDebitoCabecera;

        /// <summary>
        /// Changes a stored header directly, without the client, so a test can mark a note
        /// authorised, collected or rejected. The lambda gets the tracked entity and the change is
        /// saved in the same context.
        /// </summary>
        private void Marcar(long id, Action<NotaDebitoCabecera> cambio)
        {
            using (var context = new ApoloData.Context())
            {
                cambio(context.NotaDebitoCabeceras.Find(id));
                context.SaveChanges();
            }
        }

        [Theory]
        [InlineData(1, 100, 0, 12)]
        [InlineData(2, 0, 100, 0)]
        [InlineData(6, 0, 0, 0)]
        public void CrearNotaDebito_GuardaCabeceraLineasYSecuencia_ConElIvaDelImpuesto(long idImpuesto, double subtotal12, double subtotal0, double iva)
        {
            // The header sum comes from DocumentoModificaValorModificacion (100), not from the
            // lines (18 + 15). Tax 1 books it as 12% with 12 of IVA, tax 2 as 0%, and tax 6 in
            // neither column, so IVA is 0.
            var modelo = new DocumentosNotaDebitoClient().CrearNotaDebito(Nota(idImpuesto));

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var nota = context.NotaDebitoCabeceras.Find(modelo.IdNotaDebitoCabecera);
                Assert.Equal("001-001-000000005", nota.Secuencial);
                Assert.Equal(idTipoNotaDebito, nota.IdTipoDocumento);
                // The expected values come in as doubles because attribute arguments cannot be
                // decimal, and are cast here. The last one checks that the subtotal is the sum of
                // the 12% and 0% columns.
                Assert.Equal(new[] { subtotal12, subtotal0, iva, subtotal12 + subtotal0 }.Select(x => (decimal)x), new[] { nota.ComprobantevSubtotal12.Value, nota.ComprobantevSubtotal0, nota.ComprobantevIvatotal, nota.ComprobantevSubtotal });
                // The total stays at the 112 sent in the model for all three taxes, even where no
                // IVA is charged.
                Assert.Equal(112M, nota.ComprobantevTotal);
                var lineas = context.NotaDebitoDetalles.Where(x => x.IdNotaDebitoCabecera == nota.IdNotaDebitoCabecera).OrderBy(x => x.IdNotaDebitoDetalle).ToList();
                // The second line has no quantity, only a price of 5 and a subtotal of 15, so the
                // stored quantity of 3 is 15 / 5. The first line keeps its quantity of 2.
                Assert.Equal(new[] { 2M, 3M }, lineas.Select(x => x.Cantidad));
                // First line: 2 x 10 = 20, less 10% = 18. Second line: its given subtotal of 15.
                Assert.Equal(new[] { 18M, 15M }, lineas.Select(x => x.Total));
                // Creating one note moves the sequence from 5 to 6.
                Assert.Equal(6, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
            }
        }

        [Theory]
        [InlineData("sinSecuencia", "Error, la secuencia seleccionada no es valida.")]
        [InlineData("sinImpuesto", "Error, debe seleccionar un impuesto a aplicar.")]
        [InlineData("sinEstablecimiento", null)]
        public void CrearNotaDebito_SinSecuenciaImpuestoOEstablecimiento_NoLaGuarda(string caso, string mensaje)
        {
            // 999 is used as a tax id with no matching tax; every other case keeps tax 1.
            var nota = Nota(caso == "sinImpuesto" ? 999 : 1);
            if (caso == "sinSecuencia") nota.IdPuntoVenta = idPuntoSinSecuencia;
            // 999 is used as an establishment id that was not seeded. No message is checked for
            // this case, only that the create fails.
            if (caso == "sinEstablecimiento") nota.IdEstablecimiento = 999;

            var modelo = new DocumentosNotaDebitoClient().CrearNotaDebito(nota);

            Assert.False(modelo.Exitoso);
            if (mensaje != null) Assert.Equal(mensaje, modelo.Mensaje);
            // All three failures must leave no header behind.
            using (var context = new ApoloData.Context())
                Assert.Empty(context.NotaDebitoCabeceras);
        }

        [Fact]
        public void CrearNotaDebitoApi_GuardaLaCabeceraDelUsuarioDado()
        {
            // The API overload takes a user id. It works for the seeded user and returns null for
            // user 99.
            var modelo = new DocumentosNotaDebitoClient().CrearNotaDebitoApi(Nota(), IdUsuario);
            var otroUsuario = new DocumentosNotaDebitoClient().CrearNotaDebitoApi(Nota(), 99);

            Assert.True(modelo.Exitoso, modelo.Mensaje);
            Assert.Null(otroUsuario);
            using (var context = new ApoloData.Context())
            {
                var nota = context.NotaDebitoCabeceras.Single();
                // The header gets the same 100 and 12 as the web create with tax 1, but the
                // assertion below expects the API path to store no detail rows.
                Assert.Equal(new[] { 100M, 12M }, new[] { nota.ComprobantevSubtotal12.Value, nota.ComprobantevIvatotal });
                Assert.Empty(context.NotaDebitoDetalles);
            }
        }

        [Theory]
        [InlineData("Documentos Totales", null, 4)]
        [InlineData("Documentos Pendientes", null, 1)]
        [InlineData("Documentos Emitidos", null, 1)]
        [InlineData("Documentos Anulados", null, 1)]
        [InlineData("Documentos Cobrados", null, 1)]
        [InlineData(null, "001-001-000000006", 1)]
        public void ListarNotasDebito_FiltraPorSeleccionYCodigo(string tipoSeleccion, string codigo, int cuantas)
        {
            // The four notes get sequences 5, 6, 7 and 8. The first is voided, the second marked
            // authorised, the third collected and the fourth left as created, so each status
            // selection should match exactly one note.
            var ids = new[] { Crear(), Crear(), Crear(), Crear() };
            new DocumentosNotaDebitoClient().AnularDocumentoElectronicos(ids[0]);
            Marcar(ids[1], x => x.DocAutorizado = true);
            new DocumentosNotaDebitoClient().AplicarCobro(ids[2]);

            // The last two arguments limit the list to debit notes of the seeded customer. The
            // code filter in the last case matches the second note, which took sequence 6.
            var notas = new DocumentosNotaDebitoClient().ListarNotasDebito(Fecha, Fecha, null, tipoSeleccion, codigo, idTipoNotaDebito, idPersona).ToList();

            Assert.Equal(cuantas, notas.Count);
            // Each listed note carries its lines with product names, read from the products the
            // two lines point to.
            Assert.All(notas, x => Assert.Equal(new[] { "Intereses", "Libros" }, x.Items.Select(i => i.NombreProducto)));
        }

        [Fact]
        public void ListarNotasDebitoApi_FiltraPorFechasYPersona()
        {
            var id = Crear();
            // The note is voided first to show that the API list still returns voided notes and
            // marks them with a void date.
            new DocumentosNotaDebitoClient().AnularDocumentoElectronicos(id);
            var filtros = new FiltrosDocumentosElectronicosModel { Desde = Fecha, Hasta = Fecha, IdPersona = idPersona };

            var lista = new DocumentosNotaDebitoClient().ListarNotasDebitoApi(filtros, IdUsuario);
            // Moving both ends of the range one day past the emission date must return no notes,
            // which shows the filter compares emission dates.
            filtros.Desde = filtros.Hasta = Fecha.AddDays(1);
            var otroDia = new DocumentosNotaDebitoClient().ListarNotasDebitoApi(filtros, IdUsuario);

            var nota = lista.Documentos.Single();
            Assert.Equal(new object[] { "COMERCIAL ANDINA", "Nota de débito", "001-001-000000010", 2, true }, new object[] { nota.NombrePersona, nota.NombreTipoDocumento, nota.SecuencialComprobanteRelacionado, nota.Items.Count, nota.FechaAnulacion != null });
            Assert.Empty(otroDia.Documentos);
        }

        [Fact]
        public void GetConteoDocumentos_CuentaPorGrupo()
        {
            // Five notes, each in a different state: voided, authorised, authorised and collected,
            // untouched, and rejected at reception.
            var ids = new[] { Crear(), Crear(), Crear(), Crear(), Crear() };
            new DocumentosNotaDebitoClient().AnularDocumentoElectronicos(ids[0]);
            Marcar(ids[1], x => x.DocAutorizado = true);
            Marcar(ids[2], x => { x.DocAutorizado = true; x.DocCobrado = true; });
            Marcar(ids[4], x => { x.DocRecibido = false; x.MensajeErrorDocRecibido = "DEVUELTA"; });
            var cliente = new DocumentosNotaDebitoClient();

            // The counts are worked out from an already built list, here every note with no
            // filters.
            var conteo = cliente.GetConteoDocumentos(cliente.ListarNotasDebito(null, null, null, null, null).ToList());

            // All five counts equal one, so the collected note is not also counted as emitted, and
            // the rejected note is not counted as not sent.
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsCobrados, conteo.NumDocsErrores });
        }

        [Fact]
        public void ObtenerErroresDocumentos_AnotaElPrimerErrorDeCadaNota()
        {
            var id = Crear();
            // Only reception is marked failed on the stored note, so its single error is the
            // reception one.
            Marcar(id, x => { x.DocRecibido = false; x.MensajeErrorDocRecibido = "DEVUELTA"; });
            // This model fails both authorisation and signing, yet only the authorisation error is
            // recorded. At most one error is kept for each note.
            var nota = new NotaDebitoModel { DocAutorizado = false, MensajeErrorDocAutorizado = "NO AUTORIZADO", DocFirmado = false, MensajeErrorocFirmado = "Firma fallida" };

            var error = new DocumentosNotaDebitoClient().ListarNotasDebitoApi(new FiltrosDocumentosElectronicosModel(), IdUsuario).Documentos.Single().ErroresDocumentos.Single();
            new DocumentosNotaDebitoClient().ObtenerErroresDocumentos(new List<NotaDebitoModel> { nota });

            Assert.Equal(new[] { "Recepción Documento", "DEVUELTA" }, new[] { error.TipoError, error.Error });
            Assert.Equal("Autorización Documento", nota.ErroresDocumentos.Single().TipoError);
        }

        [Theory]
        [InlineData("iva12", null, null, "12%", 20, 2.4)]
        [InlineData("iva12", 10.0, null, "12%", 18, 2.16)]
        [InlineData("manual", null, 7.0, "12%", 14, 1.68)]
        [InlineData("iva0", 10.0, null, "0%", 9, 0)]
        [InlineData("noObjeto", null, null, "NO", 8, 0)]
        public void CalcularSubtotalProducto_SegunImpuestoDescuentoYPrecioManual(string producto, double? descuento, double? precioManual, string tipo, double subtotal, double iva)
        {
            using (var context = new ApoloData.Context())
            {
                // The manual price flag on the 12% product is set for every case, on only for the
                // manual case, so a flag left over from another case cannot change the result.
                context.Productos.Find(idIva12).PrecioManual = producto == "manual";
                context.SaveChanges();
            }
            long idProducto = producto == "iva0" ? idIva0 : producto == "noObjeto" ? idNoObjeto : idIva12;
            // Quantity is always 2. Prices are 10, 5 and 4 for the 12%, 0% and no-tax products, so
            // the expected subtotals are 20, 18 after 10% off, 14 with a manual price of 7, 9 for
            // 2 x 5 less 10%, and 8. IVA is 12% of the 12% subtotals only.
            var peticion = new DocumentoElectronicoSubtotalesPeticion { IdProducto = idProducto, Cantidad = 2, PorcentajeDescuento = (decimal?)descuento, PrecioManual = (decimal?)precioManual };

            var respuesta = new DocumentosNotaDebitoClient().CalcularSubtotalProducto(peticion, Empresa.IdEmpresa);

            Assert.Equal(tipo, respuesta.TipoImpuesto);
            Assert.Equal(new[] { subtotal, iva }.Select(x => (decimal)x), new[] { respuesta.SubtotalItem, respuesta.SubtotalItemIva });
        }

        [Fact]
        public void CalcularSubtotalProducto_ProductoDeOtraEmpresa_Falla()
        {
            // The product belongs to the seeded company, so asking for it with company 999 must
            // fail instead of pricing it.
            var respuesta = new DocumentosNotaDebitoClient().CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = idIva12, Cantidad = 1 }, 999);

            Assert.False(respuesta.Exitoso);
            Assert.Equal("Error al obtener subtotal del producto.", respuesta.Mensaje);
        }

        [Fact]
        public void CalcularTotalesItems_SumaPorTipoDeImpuestoConElDescuentoDeCadaLinea()
        {
            var items = new List<ItemDocumentCabeceraModel>
            {
                new ItemDocumentCabeceraModel { IdProducto = idIva12, Cantidad = 2, ValorDescuento = 10 },
                new ItemDocumentCabeceraModel { IdProducto = idIva0, Cantidad = 2 },
                new ItemDocumentCabeceraModel { IdProducto = idNoObjeto, Cantidad = 1 }
            };

            var totales = new DocumentosNotaDebitoClient().CalcularTotalesItems(items, Empresa.IdEmpresa);

            // The IVA is 12% of 18, which is 2.16. The document total adds the taxed subtotal, its
            // IVA, and the 0% and no-tax subtotals: 18 + 2.16 + 10 + 4 = 34.16.
            Assert.Equal(new[] { 18M, 2.16M, 10M, 4M, 2M, 34.16M }, new[] { totales.SubtotalItemsMasIva, totales.SubtotalItemsIva, totales.SubtotalItemsCeroIva, totales.SubtotalItemsNoGrabaIva, totales.TotalDescuento, totales.TotalDocumentoElectronico });
        }

        [Fact]
        public void GetDatosDocumentElectronico_DevuelveLaCabecera()
        {
            var nota = new DocumentosNotaDebitoClient().GetDatosDocumentElectronico(Crear());
            var inexistente = new DocumentosNotaDebitoClient().GetDatosDocumentElectronico(999);

            // The person name comes back as the customer's RUC, a space, then the business name.
            // The related invoice number is kept as it was sent, with dashes.
            Assert.Equal(new object[] { "1712345678001 COMERCIAL ANDINA", "Nota de débito", "001-001-000000005", 100M, 112M, "001-001-000000010" },
                new object[] { nota.NombrePersona, nota.NombreTipoDocumento, nota.Secuencial, nota.ComprobantevSubtotal, nota.ComprobantevTotal, nota.SecuencialComprobanteRelacionado });
            // An id with no note gives back an empty model with id 0 instead of null.
            Assert.Equal(0, inexistente.IdNotaDebitoCabecera);
        }

        [Fact]
        public void EditarDocumento_CambiaValorEImpuestoYRecalcula()
        {
            // Switching to tax 2 with a value of 50 must move the whole 50 into the 0% column,
            // leave 12% and IVA at zero, and also set the subtotal without taxes to 50.
            var modelo = Nota(2);
            modelo.IdNotaDebitoCabecera = Crear();
            modelo.DocumentoModificaValorModificacion = 50M;
            modelo.Descripcion = "Gastos de cobranza";

            var respuesta = new DocumentosNotaDebitoClient().EditarDocumento(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var nota = context.NotaDebitoCabeceras.Find(modelo.IdNotaDebitoCabecera);
                Assert.Equal(new[] { 0M, 50M, 0M, 50M }, new[] { nota.ComprobantevSubtotal12.Value, nota.ComprobantevSubtotal0, nota.ComprobantevIvatotal, nota.ComprobantevSubSinImpuesto });
                // The edit records the signed-in user's e-mail as the modifier.
                Assert.Equal(new[] { "Gastos de cobranza", "usuario@empresa.ec" }, new[] { nota.Descripcion, nota.UsuarioModificacion });
            }
        }

        [Fact]
        public void EditarDocumento_Autorizado_NoLoEdita()
        {
            var modelo = Nota();
            modelo.IdNotaDebitoCabecera = Crear();
            Marcar(modelo.IdNotaDebitoCabecera, x => x.DocAutorizado = true);
            modelo.DocumentoModificaValorModificacion = 50M;

            var cliente = new DocumentosNotaDebitoClient();
            // This overload is given the user id explicitly; the first edit test uses the one
            // without it.
            var respuesta = cliente.EditarDocumento(modelo, IdUsuario);

            Assert.Equal("Documento no apto para editar.", respuesta.Mensaje);
            // The refused edit leaves the stored value at the 100 from creation.
            Assert.Equal(100M, new DocumentosNotaDebitoClient().GetDatosDocumentElectronico(modelo.IdNotaDebitoCabecera).ComprobantevSubtotal);
            // the refused edit ends its transaction: the same client collects the note
            Assert.True(cliente.AplicarCobro(modelo.IdNotaDebitoCabecera).Exitoso);
        }

        [Fact]
        public void AnularYCobrar_MarcanLaNota_YFallanSinNota()
        {
            var id = Crear();
            var cliente = new DocumentosNotaDebitoClient();
            // Collecting an unknown id is tried first on the same client that then voids and
            // collects the real note, so the failure must not stop later calls on that client.
            var cobrarOtra = cliente.AplicarCobro(999);

            Assert.True(cliente.AnularDocumentoElectronicos(id).Exitoso);
            // A voided note can still be collected, and it ends up with both flags and both dates
            // set.
            Assert.True(cliente.AplicarCobro(id).Exitoso);
            var anularOtra = new DocumentosNotaDebitoClient().AnularDocumentoElectronicos(999);

            using (var context = new ApoloData.Context())
            {
                var nota = context.NotaDebitoCabeceras.Find(id);
                Assert.True(nota.DocAnulado && nota.DocCobrado && nota.FechaAnulacion != null && nota.FechaCobrado != null);
            }
            // The two missing-note errors differ: voiding gives the generic support message,
            // collecting gives a message that names the missing note.
            Assert.Equal(new[] { "Error Interno contactar a soporte.", "No existe nota de debito." }, new[] { anularOtra.Mensaje, cobrarOtra.Mensaje });
        }

        [Fact]
        public void DownloadFile_LeeElPdfDeLaEmpresa()
        {
            var id = Crear();
            const string clave = "2002202405179000000000120010010000000051234567811";
            // The access key becomes the file name the client looks for.
            Marcar(id, x => x.ClaveAccesoXML = clave);
            // The file is written under the company's RUC in the debit note PDF folder, named
            // after the access key.
            string ruta = @"C:\\PruebasFacturacion\\" + Empresa.Ruc + @"\ND\pdf\" + clave + ".pdf";
            // The bytes are arbitrary test content; the test only checks that they come back
            // unchanged.
            File.WriteAllBytes(ruta, new byte[] { 37, 80, 68, 70 });
            try
            {
                var archivo = new DocumentosNotaDebitoClient().DownloadFile(id, "pdf", IdUsuario);
                var sinXml = new DocumentosNotaDebitoClient().DownloadFile(id, "xml", IdUsuario);

                // Ruta returns only the file name, not the full path.
                Assert.Equal(clave + ".pdf", archivo.Ruta);
                Assert.Equal(new byte[] { 37, 80, 68, 70 }, archivo.Datos);
                // No XML file exists for the key, so the XML download returns null instead of an
                // empty file.
                Assert.Null(sinXml);
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void CrearNotaDebito_LineasQueNoSeGuardan_NoDejanNotaNiGastanSecuencia()
        {
            var nota = Nota();
            // With no lines the create fails after the header step, and the checks below show that
            // the header is undone and the sequence number is not used up.
            nota.Items = null;

            var modelo = new DocumentosNotaDebitoClient().CrearNotaDebito(nota);

            Assert.False(modelo.Exitoso);
            using (var context = new ApoloData.Context())
            {
                Assert.Empty(context.NotaDebitoCabeceras);
                Assert.Equal(5, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
            }
        }

        // A note of another company (user 2): the caller can neither edit, void, collect, read nor download it.
        [Fact]
        public void NotaDeOtraEmpresa_NoSeEditaAnulaCobraLeeNiDescarga()
        {
            const string clave = "2002202405099000000000120010010000000051234567811";
            var modelo = Nota(2);
            modelo.IdNotaDebitoCabecera = Crear();
            // DatosEmpresa writes outside the client, moving the note to a new company owned by
            // user 2 and giving it an access key.
            DatosEmpresa.Guardar(c =>
            {
                var otra = c.Empresas.Add(new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now });
                c.SaveChanges();
                var nota = c.NotaDebitoCabeceras.Find(modelo.IdNotaDebitoCabecera);
                nota.IdEmpresa = otra.IdEmpresa;
                nota.ClaveAccesoXML = clave;
            });
            // An XML file is placed where authorised documents are read from, so a null download
            // shows the ownership check and not a missing file.
            string ruta = @"C:\PruebasFacturacion\documentosautorizados\" + clave + ".xml";
            File.WriteAllBytes(ruta, new byte[] { 60, 63 });
            modelo.DocumentoModificaValorModificacion = 50M;
            try
            {
                Assert.False(new DocumentosNotaDebitoClient().EditarDocumento(modelo).Exitoso);
                Assert.False(new DocumentosNotaDebitoClient().AnularDocumentoElectronicos(modelo.IdNotaDebitoCabecera).Exitoso);
                Assert.Equal("No existe nota de debito.", new DocumentosNotaDebitoClient().AplicarCobro(modelo.IdNotaDebitoCabecera).Mensaje);
                // Reading the foreign note gives back a model with no sequential, as for an
                // unknown id.
                Assert.Null(new DocumentosNotaDebitoClient().GetDatosDocumentElectronico(modelo.IdNotaDebitoCabecera).Secuencial);
                Assert.Null(new DocumentosNotaDebitoClient().DownloadFile(modelo.IdNotaDebitoCabecera, "xml", IdUsuario));
            }
            finally { File.Delete(ruta); }
            var guardada = DatosEmpresa.Leer(c => c.NotaDebitoCabeceras.Single());
            // After all the refused calls the stored note still has its first subtotal, is neither
            // voided nor collected, and still belongs to the other company.
            Assert.Equal(new object[] { 100M, false, false, "0990000000001" }, new object[] { guardada.ComprobantevSubtotal12, guardada.DocAnulado, guardada.DocCobrado, DatosEmpresa.Leer(c => c.Empresas.Find(guardada.IdEmpresa).Ruc) });
        }

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuario()
        {
            // The client reports the signed-in user, which is the test base's IdUsuario.
            Assert.Equal(IdUsuario, new DocumentosNotaDebitoClient().ConsultaUsuario().IdUsuario);
        }
    }
}
