/*
 * Exercises GuiaRemisionClient against a database seeded before each test. The constructor inserts
 * an establishment with two emission points, only one of which has a guide sequence, plus a
 * transporter, a recipient and two products, and keeps their generated ids. Guia builds a guide
 * model that passes the client's checks, and Crear saves it through CrearDocumento, failing the
 * test unless creation succeeds. Each test then creates guides, changes one field or one record,
 * calls the client method under test and reads the rows back through a fresh context to confirm
 * what was, or was not, written.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.GuiaRemision;
using Jalvotec.Models;
using Jalvotec.Models.DocumentosElectronicosGuia;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class GuiaRemisionClientTests : BaseDatosPrueba
    {
        private const long IdTipoGuia = 5; // "Guía de remisión" en los catálogos
        /// <summary>
        /// Generated ids captured after saving, so that each test can build models that reference
        /// the seeded rows.
        /// </summary>
        private readonly long idEstablecimiento, idPuntoVenta, idPuntoSinSecuencia, idTransportista, idPersona, idCemento, idVarilla;

        // El establecimiento 001, su punto de emisión 002 con la secuencia de guías en 15, un transportista, un destinatario y dos productos.
        public GuiaRemisionClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, Codigo = "001", Nombre = "Matriz", FechaCreacion = DateTime.Now });
                context.SaveChanges();
                var punto = context.PuntoVentas.Add(new PuntoVenta { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, Codigo = "002", FechaCreacion = DateTime.Now });
                var sinSecuencia = context.PuntoVentas.Add(new PuntoVenta { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, Codigo = "003", FechaCreacion = DateTime.Now });
                var transportista = context.Transportistas.Add(new Transportista { Activo = true, IdEmpresa = Empresa.IdEmpresa, Identificacion = "1790011223001", RazonSocial = "TRANSPORTES ANDINOS", FechaCreacion = DateTime.Now });
                var persona = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", EsCliente = true, FechaCreacion = DateTime.Now });
                var cemento = context.Productos.Add(new Producto { Activo = true, IdEmpresa = Empresa.IdEmpresa, Nombre = "Cemento", Precio = 8.5m, IdImpuesto = 1, IdTipoArticulo = 1, FechaCreacion = DateTime.Now });
                var varilla = context.Productos.Add(new Producto { Activo = true, IdEmpresa = Empresa.IdEmpresa, Nombre = "Varilla", Precio = 12m, IdImpuesto = 1, IdTipoArticulo = 1, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                // Only point 002 gets a sequence row. Point 003 is left without one so that the
                // validation test can trigger the missing-sequence error. The previous SaveChanges
                // supplies the establishment and point ids this row needs.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = punto.IdPuntoVenta, IdTipoDocumento = IdTipoGuia, SecuenciaDocumento = 15 });
                context.SaveChanges();
                idEstablecimiento = establecimiento.IdEstablecimiento; idPuntoVenta = punto.IdPuntoVenta; idPuntoSinSecuencia = sinSecuencia.IdPuntoVenta;
                idTransportista = transportista.IdTransportista; idPersona = persona.IdPersona; idCemento = cemento.IdProducto; idVarilla = varilla.IdProducto;
            }
        }

        /// <summary>
        /// Builds a guide that passes every check CrearDocumento makes in these tests. With no
        /// products given it carries one Cemento line, and every line has quantity 3. A caller that
        /// passes products must still pass the date first, as null, to keep the default emission
        /// date.
        /// </summary>
        private GuiaRemisionModel Guia(DateTime? fecha = null, params long[] productos) => new GuiaRemisionModel
        {
            FechaEmision = fecha ?? new DateTime(2026, 12, 10), IdEstablecimiento = idEstablecimiento, IdPuntoVenta = idPuntoVenta,
            IdPersona = idPersona, IdTransportista = idTransportista, Descripcion = "Venta", Ruta = "Quito - Ambato", Placa = "PBA-1234",
            PuntoPartida = "Quito", PuntoLlegada = "Ambato", FechaInicioTransporte = new DateTime(2026, 12, 10), FechaFinTransporte = new DateTime(2026, 12, 11),
            FechaEmisionComprobanteRelacionado = new DateTime(2026, 12, 9), SecuencialComprobanteRelacionado = "001-002-000000001",
            ClaveAccesoComprobanteRelacionado = "0912202601179000000000110010020000000011234567818",
            Items = (productos.Length == 0 ? new[] { idCemento } : productos).Select(p => new ItemGuiaRemisionModel { IdProducto = p, Cantidad = 3 }).ToList()
        };

        /// <summary>
        /// Passing Mensaje as the assertion message shows the client's own reason if creation fails
        /// unexpectedly.
        /// </summary>
        private long Crear(GuiaRemisionModel guia)
        {
            var creada = new GuiaRemisionClient().CrearDocumento(guia);
            Assert.True(creada.Exitoso, creada.Mensaje);
            return creada.IdDocumentoaGuiRemisionCabecera;
        }

        [Fact]
        public void CrearDocumento_RegistraLaGuiaConSuSecuencialYAvanzaLaSecuencia()
        {
            // The sequence stands at 15, so the first guide takes that number. Establishment 001,
            // point 002 and 15 padded to nine digits give 001-002-000000015, and the stored
            // counter must then move to 16. DireccionMatriz is expected to hold the PuntoPartida
            // value.
            long id = Crear(Guia(null, idCemento, idVarilla));

            using (var context = new ApoloData.Context())
            {
                var guia = context.DocumentoGuiaRemisionCabeceras.Find(id);
                Assert.Equal("001-002-000000015", guia.Secuencial);
                Assert.Equal(IdTipoGuia, guia.IdTipoDocumento);
                Assert.Equal("Quito", guia.DireccionMatriz);
                Assert.Equal(16, context.SecuenciaDocumentos.Single().SecuenciaDocumento);
                var items = context.DocumentoGuiaRemisionDetalles.Where(x => x.IdDocumentoGuiaRemisionCabecera == id).ToList();
                // Detail rows must come back in the order in which the products were given.
                Assert.Equal(new long?[] { idCemento, idVarilla }, items.Select(x => x.IdProducto));
                Assert.All(items, x => Assert.Equal(1, x.IdUnidadMedida)); // "Unidad"
            }
        }

        [Fact]
        public void EditarDocumento_CambiaLaCabeceraYReemplazaLosItems()
        {
            var cliente = new GuiaRemisionClient();
            // Reading the guide back gives a model that carries the stored ids, which
            // EditarDocumento needs in order to find the header and its lines.
            var guia = cliente.GetDatosDocumentElectronico(Crear(Guia()));
            guia.Ruta = "Quito - Riobamba";
            guia.Items = new List<ItemGuiaRemisionModel> { new ItemGuiaRemisionModel { IdProducto = idVarilla, Cantidad = 5 } };

            var editada = new GuiaRemisionClient().EditarDocumento(guia);

            Assert.True(editada.Exitoso, editada.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var registro = context.DocumentoGuiaRemisionCabeceras.Find(guia.IdDocumentoaGuiRemisionCabecera);
                Assert.Equal("Quito - Riobamba", registro.Ruta);
                Assert.Equal("usuario@empresa.ec", registro.UsuarioModificacion);
                // Replacing the items soft-deletes the old Cemento line and records who removed
                // it, then adds one active Varilla line, so exactly one row remains in each state.
                var activos = context.DocumentoGuiaRemisionDetalles.Where(x => x.Activo).ToList();
                Assert.Equal(idVarilla, activos.Single().IdProducto);
                Assert.Equal(5, activos.Single().Cantidad);
                Assert.Equal("usuario@empresa.ec", context.DocumentoGuiaRemisionDetalles.Single(x => !x.Activo).UsuarioEliminacion);
            }
        }

        [Fact]
        public void GetDatosDocumentElectronico_DevuelveLaGuiaConSusItemsYPrecios()
        {
            var guia = new GuiaRemisionClient().GetDatosDocumentElectronico(Crear(Guia()));

            // NombrePersona joins the RUC and the business name with a single space.
            Assert.Equal("1712345678 JUAN PEREZ", guia.NombrePersona);
            Assert.Equal("Guía de remisión", guia.NombreTipoDocumento);
            Assert.Equal("001-002-000000015", guia.Secuencial);
            Assert.Equal(2, guia.NumeroDecimales);
            var item = guia.Items.Single();
            Assert.Equal("Cemento", item.NombreProducto);
            // Prices come back as strings formatted N2 in the current culture, so the expectation
            // is formatted the same way. 3 units at 8.5 give a subtotal of 25.5.
            Assert.Equal(8.5m.ToString("N2"), item.Precio);
            Assert.Equal(25.5m.ToString("N2"), item.SubTotal);
        }

        [Fact]
        public void AnularDocumentosElectronicos_MarcaLasGuiasComoAnuladas()
        {
            long id = Crear(Guia());

            // Takes an array of ids. Voiding sets DocAnulado and stamps FechaAnulacion.
            var respuesta = new GuiaRemisionClient().AnularDocumentosElectronicos(new[] { id });

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            using (var context = new ApoloData.Context())
            {
                var guia = context.DocumentoGuiaRemisionCabeceras.Find(id);
                Assert.True(guia.DocAnulado);
                Assert.NotNull(guia.FechaAnulacion);
            }
        }

        // 48 dígitos y el verificador por módulo 11: un residuo 1 da 10 y se escribe 1, un residuo 0 da 11 y se escribe 0.
        [Theory]
        [InlineData("000000001", "1012202606179000000000110010020000000011234567816")]
        [InlineData("000000009", "1012202606179000000000110010020000000091234567811")]
        [InlineData("000000011", "1012202606179000000000110010020000000111234567810")]
        public void ClaveAcceso_AgregaElDigitoVerificadorModulo11(string secuencial, string esperada)
        {
            // Weighting the first 48 digits with 2 to 7, repeating from the rightmost digit, gives
            // 357 for the first row: 357 mod 11 is 5, and 11 − 5 = 6. The sequential's last digit
            // carries weight 5, so 000000009 adds 8 × 5 = 40 for a sum of 397, residue 1, digit 1.
            // 000000011 adds a 1 at weight 6 for a sum of 363, residue 0, digit 0.
            string clave = new GuiaRemisionClient().ClaveAcceso("10122026", "06", "1790000000001", "1", "001", "002", secuencial, "12345678");

            Assert.Equal(49, clave.Length);
            Assert.Equal(esperada, clave);
        }

        [Fact]
        public void ListarDocumentosElectronicos_FiltraPorFechasCodigoYPersona()
        {
            // Two guides on different dates. The second takes the advanced sequence 16 and has two
            // lines.
            Crear(Guia(new DateTime(2026, 12, 1)));
            Crear(Guia(new DateTime(2026, 12, 10), idCemento, idVarilla));
            var cliente = new GuiaRemisionClient();

            // With every filter null, both guides are returned.
            Assert.Equal(2, cliente.ListarDocumentosElectronicos(IdUsuario, null, null, null, null, null).Count());
            // The range ends on the second guide's own emission date and still includes it, so the
            // upper bound is inclusive for dates without a time part.
            var enRango = cliente.ListarDocumentosElectronicos(IdUsuario, new DateTime(2026, 12, 5), new DateTime(2026, 12, 10), null, null, null).Single();
            Assert.Equal("001-002-000000016", enRango.Secuencial);
            Assert.Equal("TRANSPORTES ANDINOS", enRango.NombreTransportista);
            Assert.Equal(new[] { "Cemento", "Varilla" }, enRango.Items.Select(x => x.NombreProducto));
            // Filtering by sequence number alone finds the first guide.
            Assert.Equal(new DateTime(2026, 12, 1), cliente.ListarDocumentosElectronicos(IdUsuario, null, null, null, null, "001-002-000000015").Single().FechaEmision);
            // A recipient id other than the seeded one matches nothing.
            Assert.Empty(cliente.ListarDocumentosElectronicos(IdUsuario, null, null, null, null, null, idPersona: idPersona + 1));
        }

        [Theory]
        [InlineData("Documentos Anulados", 1)]
        [InlineData("Documentos Pendientes", 1)]
        [InlineData("Documentos Emitidos", 0)]
        [InlineData("Documentos Totales", 2)]
        public void ListarDocumentosElectronicos_SeleccionaPorEstado(string tipoSeleccion, int cantidad)
        {
            // One voided guide and one pending guide, neither of them emitted, so the counts are
            // 1, 1 and 0, with 2 in total.
            new GuiaRemisionClient().AnularDocumentosElectronicos(new[] { Crear(Guia()) });
            Crear(Guia());

            Assert.Equal(cantidad, new GuiaRemisionClient().ListarDocumentosElectronicos(IdUsuario, null, null, null, tipoSeleccion, null).Count());
        }

        [Fact]
        public void ListarDocumentosElectronicosApi_DevuelveLasGuiasFiltradas()
        {
            Crear(Guia(new DateTime(2026, 12, 1)));
            Crear(Guia(new DateTime(2026, 12, 10)));

            // Desde excludes the earlier guide, which leaves only the second guide, with its
            // recipient name and the helper's quantity of 3.
            var lista = new GuiaRemisionClient().ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel { Desde = new DateTime(2026, 12, 10), Hasta = new DateTime(2026, 12, 31), IdTipoDocumento = IdTipoGuia }, IdUsuario);

            var guia = lista.Guias.Single();
            Assert.Equal("001-002-000000016", guia.Secuencial);
            Assert.Equal("1712345678 JUAN PEREZ", guia.NombrePersona);
            Assert.Equal(3, guia.Items.Single().Cantidad);
        }

        [Fact]
        public void GetConteoDocumentos_CuentaPorEstadoConErrores()
        {
            // Three guides: one voided, one untouched, and one that is given a reception error
            // message directly in the database.
            new GuiaRemisionClient().AnularDocumentosElectronicos(new[] { Crear(Guia()) });
            Crear(Guia());
            long conError = Crear(Guia());
            using (var context = new ApoloData.Context())
            {
                context.DocumentoGuiaRemisionCabeceras.Find(conError).MensajeErrorDocRecibido = "CLAVE ACCESO REGISTRADA";
                context.SaveChanges();
            }
            var cliente = new GuiaRemisionClient();

            var conteo = cliente.GetConteoDocumentos(cliente.ListarDocumentosElectronicos(IdUsuario, null, null, null, null, null).ToList());

            // Expected in order: emitted 0, not sent 1, voided 1, collected 0, errors 1. The
            // reception message alone is enough to count a guide as an error.
            Assert.Equal(new[] { 0, 1, 1, 0, 1 }, new[] { conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsCobrados, conteo.NumDocsErrores });
        }

        [Fact]
        public void ObtenerErroresDocumentos_AgregaElPrimerErrorDeCadaGuia()
        {
            // The first guide fails both authorization and reception, but only authorization is
            // reported. The third guide is authorized, so its leftover message produces no error.
            var guias = new List<GuiaRemisionModel>
            {
                new GuiaRemisionModel { DocAutorizado = false, MensajeErrorDocAutorizado = "NO AUTORIZADO", DocRecibido = false, MensajeErrorDocRecibido = "DEVUELTA" },
                new GuiaRemisionModel { DocFirmado = false, MensajeErrorocFirmado = "Certificado caducado" },
                new GuiaRemisionModel { DocAutorizado = true, MensajeErrorDocAutorizado = "antiguo" },
            };

            // Works on the list in place; the assertions read ErroresDocumentos from the same
            // model objects.
            new GuiaRemisionClient().ObtenerErroresDocumentos(guias);

            Assert.Equal("Autorización Documento", guias[0].ErroresDocumentos.Single().TipoError);
            Assert.Equal("Certificado caducado", guias[1].ErroresDocumentos.Single().Error);
            Assert.Empty(guias[2].ErroresDocumentos);
        }

        // Se informa el primer error en el orden: correo, recepción, autorización, RIDE, XML, firma; de estos, solo la recepción cuenta si ya está autorizado.
        [Theory]
        [InlineData(false, "correo", "recibido", "Envio Correo")]
        [InlineData(true, "correo", "recibido", "Recepción Documento")]
        [InlineData(null, null, null, "Error firma documento")]
        [InlineData(true, "correo", null, null)]
        public void ObtenerErroresDocumento_DevuelveElErrorQueCorresponde(bool? docAutorizado, string errorCorreo, string errorRecepcion, string tipoError)
        {
            // Every row also has a signature failure. The row with no authorization state and no
            // other messages therefore falls through to the signature error, while the last row
            // shows that, once a guide is authorized, an email error alone produces no error.
            var guia = new GuiaRemisionModel { DocAutorizado = docAutorizado, DocEnviar = false, MensajeErrorCorreoEnviado = errorCorreo, DocRecibido = false, MensajeErrorDocRecibido = errorRecepcion, DocFirmado = false, MensajeErrorocFirmado = "firma" };

            var errores = new GuiaRemisionClient().ObtenerErroresDocumento(guia);

            // SingleOrDefault also asserts that at most one error is returned.
            Assert.Equal(tipoError, errores.SingleOrDefault()?.TipoError);
        }

        [Fact]
        public void CrearPersona_RegistraElDestinatarioUnaSolaVez()
        {
            var destinatario = new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 1, Ruc = "0990011223001", RazonSocial = "FERRETERIA EL PUERTO", Direccion = "Guayaquil", EsCliente = true };
            var cliente = new GuiaRemisionClient();

            var respuesta = cliente.CrearPersona(destinatario);
            // Registering the same RUC a second time is refused with a message instead of creating
            // a duplicate.
            var repetida = cliente.CrearPersona(destinatario);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal("0990011223001 FERRETERIA EL PUERTO", respuesta.NombrePersona);
            Assert.False(repetida.Exitoso);
            Assert.Equal("La persona ya se encuentra registrada.", repetida.Mensaje);
        }

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuarioConectado()
        {
            // The connected user must be the IdUsuario that the test base class provides.
            Assert.Equal(IdUsuario, new GuiaRemisionClient().ConsultaUsuario().IdUsuario);
        }

        [Theory]
        [InlineData("Ruta", "Error, Debe de agregar el campo de Ruta. ")]
        [InlineData("Descripcion", "Error, Debe de agregar un motivo de traslado. ")]
        [InlineData("Items", "Error, documento no posee items seleccionados. ")]
        [InlineData("Transportista", "Error, documento no posee transportista seleccionado.")]
        [InlineData("Secuencia", "Error, la secuencia no se encuentra registrada. ")]
        [InlineData("ClaveRelacionado", "Debe agregar la clave de acceso del comprobante relacionado. ")]
        [InlineData("FechaRelacionado", "Colcar la fecha de emisión del comprobante relacionado. ")]
        [InlineData("Establecimiento", "Error con el establecimiento: El establecimiento escogido no se encuentra registrado. ")]
        public void CrearDocumento_SinUnDatoObligatorio_NoRegistraYLoDice(string falta, string mensaje)
        {
            // Each case breaks exactly one field of an otherwise valid guide. Ids offset by 100
            // point at no seeded row, and point 003 has no guide sequence.
            var guia = Guia();
            switch (falta)
            {
                case "Ruta": guia.Ruta = ""; break;
                case "Descripcion": guia.Descripcion = null; break;
                case "Items": guia.Items.Clear(); break;
                case "Transportista": guia.IdTransportista = idTransportista + 100; break;
                case "Secuencia": guia.IdPuntoVenta = idPuntoSinSecuencia; break;
                case "ClaveRelacionado": guia.ClaveAccesoComprobanteRelacionado = null; break;
                case "FechaRelacionado": guia.FechaEmisionComprobanteRelacionado = null; break;
                case "Establecimiento": guia.IdEstablecimiento = idEstablecimiento + 100; break;
            }

            var respuesta = new GuiaRemisionClient().CrearDocumento(guia);

            Assert.False(respuesta.Exitoso);
            // Messages are compared verbatim, trailing spaces included.
            Assert.Equal(mensaje, respuesta.Mensaje);
            // A rejected guide must leave no header row behind.
            using (var context = new ApoloData.Context()) Assert.Empty(context.DocumentoGuiaRemisionCabeceras);
        }

        [Theory]
        [InlineData("Items", "Guia de Remisión debe tener al menos un item agregado. ")]
        [InlineData("Persona", "Escojer una persona o Verifique que la persona sea la correcta. ")]
        [InlineData("Establecimiento", "El establecimiento no se encuentra registrado. ")]
        [InlineData("Transportista", "Error, documento no posee transportista seleccionado.")]
        public void EditarDocumento_SinUnDatoObligatorio_NoCambiaLaGuia(string falta, string mensaje)
        {
            var guia = new GuiaRemisionClient().GetDatosDocumentElectronico(Crear(Guia()));
            // Changing Ruta along with the missing field lets the last assertion prove that the
            // header was not updated.
            guia.Ruta = "Otra ruta";
            switch (falta)
            {
                case "Items": guia.Items.Clear(); break;
                // On the edit path, an IdPersona of 0 and a null transporter count as missing
                // values, and the messages differ from those CrearDocumento gives for the same
                // fields.
                case "Persona": guia.IdPersona = 0; break;
                case "Establecimiento": guia.IdEstablecimiento = idEstablecimiento + 100; break;
                case "Transportista": guia.IdTransportista = null; break;
            }

            var respuesta = new GuiaRemisionClient().EditarDocumento(guia);

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
            using (var context = new ApoloData.Context()) Assert.Equal("Quito - Ambato", context.DocumentoGuiaRemisionCabeceras.Single().Ruta);
        }

        // A guide of another company (user 2): the caller can neither read, edit nor void it, nor take its lines into a guide of its own.
        [Fact]
        public void GuiaDeOtraEmpresa_NoSeLeeEditaNiAnula()
        {
            var ajena = new GuiaRemisionClient().GetDatosDocumentElectronico(Crear(Guia()));
            var propia = new GuiaRemisionClient().GetDatosDocumentElectronico(Crear(Guia()));
            // Moves the first guide to a new company owned by user 2 through DatosEmpresa.Guardar;
            // the IdEmpresa assertion below expects that move to be stored.
            DatosEmpresa.Guardar(c =>
            {
                var otra = c.Empresas.Add(new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now });
                c.SaveChanges();
                c.DocumentoGuiaRemisionCabeceras.Find(ajena.IdDocumentoaGuiRemisionCabecera).IdEmpresa = otra.IdEmpresa;
            });
            ajena.Ruta = "Otra ruta";
            // The caller's own guide takes the foreign guide's lines, ids included, as an attempt
            // to pull them over.
            propia.Items = ajena.Items;

            var editada = new GuiaRemisionClient().EditarDocumento(ajena);
            new GuiaRemisionClient().AnularDocumentosElectronicos(new[] { ajena.IdDocumentoaGuiRemisionCabecera });
            var leida = new GuiaRemisionClient().GetDatosDocumentElectronico(ajena.IdDocumentoaGuiRemisionCabecera);
            // The result of this edit is not asserted; only the ownership of the lines is checked.
            new GuiaRemisionClient().EditarDocumento(propia);

            Assert.False(editada.Exitoso);
            // A null Secuencial shows that the read returned an empty model.
            Assert.Null(leida.Secuencial);
            using (var context = new ApoloData.Context())
            {
                var registro = context.DocumentoGuiaRemisionCabeceras.Find(ajena.IdDocumentoaGuiRemisionCabecera);
                // The route is unchanged, the guide is not voided and it still belongs to the
                // other company.
                Assert.Equal(new object[] { "Quito - Ambato", false, false }, new object[] { registro.Ruta, registro.DocAnulado, registro.IdEmpresa == Empresa.IdEmpresa });
                Assert.Equal(ajena.IdDocumentoaGuiRemisionCabecera, context.DocumentoGuiaRemisionDetalles.Find(ajena.Items.Single().IdDetalleGuiRemision).IdDocumentoGuiaRemisionCabecera);
            }
        }

        // A guide that fails its checks leaves the client free to save the next one.
        [Fact]
        public void CrearYEditar_TrasUnaGuiaRechazada_ElMismoClienteGuardaLaSiguiente()
        {
            // One client instance is reused for a rejected create, a successful create, a rejected
            // edit and a successful edit.
            var cliente = new GuiaRemisionClient();
            var sinRuta = Guia();
            sinRuta.Ruta = "";

            Assert.False(cliente.CrearDocumento(sinRuta).Exitoso);
            // Created without Crear, so its success is not asserted here.
            var guia = cliente.GetDatosDocumentElectronico(cliente.CrearDocumento(Guia()).IdDocumentoaGuiRemisionCabecera);
            guia.IdPersona = 0;
            Assert.False(cliente.EditarDocumento(guia).Exitoso);
            guia.IdPersona = idPersona;
            guia.Ruta = "Quito - Riobamba";
            Assert.True(cliente.EditarDocumento(guia).Exitoso);

            // Single also confirms that the rejected create left no header row.
            using (var context = new ApoloData.Context()) Assert.Equal("Quito - Riobamba", context.DocumentoGuiaRemisionCabeceras.Single().Ruta);
        }

        [Fact]
        public void ListarDocumentosElectronicosApi_DevuelveLaCantidadFraccionaria()
        {
            var guia = Guia();
            // A fractional quantity must reach the API listing without rounding.
            guia.Items[0].Cantidad = 2.5m;
            Crear(guia);

            // An empty filter model still returns the created guide.
            var lista = new GuiaRemisionClient().ListarDocumentosElectronicosApi(new FiltrosDocumentosElectronicosModel(), IdUsuario);

            Assert.Equal(2.5m, lista.Guias.Single().Items.Single().Cantidad);
        }

        [Fact]
        public void GetDatosDocumentElectronico_GuiaInexistente_DevuelveUnModeloVacio()
        {
            // No guide here has the id 999. The client must return an empty model with id 0 and an
            // empty, non-null Items list instead of null.
            var guia = new GuiaRemisionClient().GetDatosDocumentElectronico(999);

            Assert.Equal(0, guia.IdDocumentoaGuiRemisionCabecera);
            Assert.Empty(guia.Items);
        }
    }
}
