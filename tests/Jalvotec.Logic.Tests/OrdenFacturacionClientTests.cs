/*
 * Tests OrdenFacturacionClient's listing, counting, expiry and error reporting for billing orders
 * that another company issues to the company from the base class. The constructor stores the
 * issuer plus an establishment, sales point, two customers and a product. Documento saves one
 * order header with overridable defaults, and Ordenes builds the seven-order set on which the
 * filter and count tests run. Secuenciales turns any result into a sorted comma list so theory
 * rows can state expected orders as text. Generado links an invoice to an order's last invoicing
 * day for the expiry tests, while the error tests build DocumentoElectronicoModel objects in
 * memory only.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.OrdenFacturacion;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Billing orders: another company (the issuer) loads orders for this one (the receiver). Orders 001, 003 and 004 are of
    // 10 May 2024, 002 of 20 May; 003 is an invoice, the rest orders; 004 is for a second customer. 001 authorized,
    // 002 pending, 003 voided, 004 collected; 005 goes to another receiver, 006 is not a loaded order, 007 is inactive.
    public class OrdenFacturacionClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Document type ids used by the headers: Documento defaults to Orden, and row 003 switches
        /// to Factura.
        /// </summary>
        private const long Factura = 2, Orden = 8;
        private readonly long IdEmisora, IdEstablecimiento, IdPuntoVenta, IdPersona, IdPersona2, IdProducto;
        /// <summary>
        /// Base issue date; every relative day in the theory rows and helpers is counted from it.
        /// </summary>
        private static readonly DateTime Fecha = new DateTime(2024, 5, 10);

        public OrdenFacturacionClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                var emisora = context.Empresas.Add(new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "EMISORA S.A.", NombreComercial = "Emisora", Direccion = "Guayaquil", FechaCreacion = Fecha });
                // The establishment, sales point, customers and product belong to the receiving
                // company from the base class, not to the issuer.
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Nombre = "Matriz", IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, FechaCreacion = Fecha });
                // This first save assigns the establishment's id, which the sales point below
                // needs as its foreign key.
                context.SaveChanges();
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "002", Nombre = "Caja", IdEmpresa = Empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = IdUsuario, FechaCreacion = Fecha });
                var persona = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", NombreComercial = "JP", FechaCreacion = Fecha });
                var persona2 = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, Ruc = "1798765432001", RazonSocial = "ANA LOPEZ", FechaCreacion = Fecha });
                var producto = context.Productos.Add(new Producto { Activo = true, Codigo = "P1", Nombre = "Servicio de riego", Precio = 10, IdEmpresa = Empresa.IdEmpresa, IdImpuesto = 6, IdTipoArticulo = 2, FechaCreacion = Fecha });
                // Ids are copied into the readonly fields only after this second save, when every
                // added entity has its key.
                context.SaveChanges();
                (IdEmisora, IdEstablecimiento, IdPuntoVenta) = (emisora.IdEmpresa, establecimiento.IdEstablecimiento, puntoVenta.IdPuntoVenta);
                (IdPersona, IdPersona2, IdProducto) = (persona.IdPersona, persona2.IdPersona, producto.IdProducto);
            }
        }

        /// <summary>
        /// Saves one active, loaded order from the issuer to this company and returns its key. The
        /// defaults give subtotal 20, IVA 3 and total 23, a due date 30 days after Fecha, and a
        /// number such as "001-002-000000001" for secuencial "001".
        /// </summary>
        private long Documento(string secuencial, Action<DocumentoCabecera> cambio = null)
        {
            using (var context = new ApoloData.Context())
            {
                var documento = new DocumentoCabecera
                {
                    Activo = true, EsOrdenFacturacionCargada = true, IdEmpresa = IdEmisora, IdEmpresaReceptora = Empresa.IdEmpresa,
                    IdTipoDocumento = Orden, IdPersona = IdPersona, IdEstablecimiento = IdEstablecimiento, IdPuntoVenta = IdPuntoVenta,
                    IdFormaPago = 7, Secuencial = secuencial, NumDocumento = "001-002-000000" + secuencial, Descripcion = "Orden " + secuencial,
                    FechaEmision = Fecha, FechaCreacion = Fecha, FechaVencimiento = Fecha.AddDays(30), ComprobantevSubtotal = 20, ComprobantevIvatotal = 3, ComprobantevTotal = 23
                };
                // The override runs before Add, so whatever it changes is what gets saved; this is
                // how each Ordenes row differs from the defaults.
                cambio?.Invoke(documento);
                context.DocumentoCabecera.Add(documento);
                context.SaveChanges();
                return documento.IdDocumentoCabecera;
            }
        }

        private void Ordenes()
        {
            // DocFirmado false with a message is what the listing test expects to surface as the
            // single "Error firma documento" entry on order 001.
            var id = Documento("001", d => { d.DocAutorizado = true; d.DocFirmado = false; d.MensajeErrorocFirmado = "Certificado caducado"; });
            using (var context = new ApoloData.Context())
            {
                // One detail line, 2 units at 10 with total 23, which the listing returns as the
                // order's only item.
                context.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = id, IdProducto = IdProducto, Cantidad = 2, Precio = 10, SubTotal = 20, Total = 23 });
                context.SaveChanges();
            }
            Documento("002", d => d.FechaEmision = Fecha.AddDays(10));
            Documento("003", d => { d.IdTipoDocumento = Factura; d.DocAnulado = true; });
            // The due date here is a few days ahead of the clock, unlike the other orders due at
            // Fecha plus 30, so 004 is the one left out of the expired count.
            Documento("004", d => { d.IdPersona = IdPersona2; d.DocCobrado = true; d.FechaVencimiento = DateTime.Now.AddDays(5); });
            Documento("005", d => d.IdEmpresaReceptora = IdEmisora);
            Documento("006", d => d.EsOrdenFacturacionCargada = false);
            Documento("007", d => d.Activo = false);
        }

        /// <summary>
        /// Sorting before joining makes the check independent of the order the client returns rows
        /// in; for example 003 and 001 become "001,003".
        /// </summary>
        private static string Secuenciales(IEnumerable<DocumentoElectronicoModel> documentos) => string.Join(",", documentos.Select(x => x.Secuencial).OrderBy(x => x));

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuarioConectado()
        {
            var respuesta = new OrdenFacturacionClient().ConsultaUsuario();

            Assert.True(respuesta.Exitoso);
            Assert.Equal(IdUsuario, respuesta.IdUsuario);
        }

        [Fact]
        public void ListarOrdenesPorEmpresa_DevuelveLasOrdenesRecibidasConItemsYErrores()
        {
            Ordenes();

            // Only 001 is authorized, so the "Documentos Emitidos" selection is expected to return
            // exactly it.
            var orden = new OrdenFacturacionClient().ListarOrdenesPorEmpresa(null, null, null, "Documentos Emitidos", null).Single();

            Assert.Equal("001", orden.Secuencial);
            Assert.Equal("0990000000001", orden.RUC);
            // The customer is shown as identification plus business name, unlike the invoice
            // listing below, which expects the trade name.
            Assert.Equal("1712345678 JUAN PEREZ", orden.NombrePersona);
            Assert.Equal("Orden de facturación", orden.TipoDocumento);
            Assert.Equal(23, orden.ComprobantevTotal);
            var item = orden.Items.Single();
            Assert.Equal(("Servicio de riego", 2m, 23m), (item.NombreProducto, item.Cantidad, item.Total));
            Assert.Equal(("Error firma documento", "Certificado caducado"), (orden.ErroresDocumentos.Single().TipoError, orden.ErroresDocumentos.Single().Error));
        }

        // desde/hasta: days after 10 May 2024; persona 1 or 2: the first or second customer (0: none).
        [Theory]
        [InlineData(null, null, null, 0, 0, null, "001,002,003,004")]
        [InlineData(null, null, null, 0, 0, "Documentos Totales", "001,002,003,004")]
        [InlineData(null, null, null, 0, 0, "Documentos Pendientes", "002")]
        [InlineData(null, null, null, 0, 0, "Documentos Anulados", "003")]
        [InlineData(null, null, null, 0, 0, "Documentos Cobrados", "004")]
        [InlineData(null, null, null, 0, 0, "Otra selección", "001,002,003,004")]
        [InlineData(-1, 5, null, 0, 0, null, "001,003,004")]
        [InlineData(-1, 5, "002", 0, 0, null, "002")]
        [InlineData(-1, 5, "Seleccione un codigo", 0, 0, null, "001,003,004")]
        [InlineData(null, null, null, 2, 0, null, "003")]
        [InlineData(null, null, null, 0, 2, null, "004")]
        [InlineData(-1, 5, null, 8, 1, "Documentos Emitidos", "001")]
        public void ListarOrdenesPorEmpresa_FiltraYSelecciona(int? desde, int? hasta, string codigo, int idTipoDocumento, int persona, string seleccion, string esperados)
        {
            // Rows 005 to 007 are seeded too but appear in no expected list, since they go to
            // another receiver, are not loaded orders, or are inactive.
            Ordenes();
            // Maps the row's persona number to a seeded customer id, with 0 passed as no customer
            // filter.
            long? idPersona = persona == 0 ? (long?)null : persona == 1 ? IdPersona : IdPersona2;

            // A null desde still sends Fecha itself, while a null hasta sends no upper bound, so
            // 002 at Fecha plus 10 is included and the range -1 to 5 drops it. The "002" row still
            // expects 002 with that range, so a code search is not limited by the dates, and
            // "Seleccione un codigo" behaves as no code.
            var ordenes = new OrdenFacturacionClient().ListarOrdenesPorEmpresa(Fecha.AddDays(desde ?? 0), hasta == null ? (DateTime?)null : Fecha.AddDays(hasta.Value),
                "", seleccion, codigo, idTipoDocumento, idPersona);

            // For example, the row with type 8, customer 1 and "Documentos Emitidos" within days
            // -1 to 5 leaves only 001: 003 is an invoice, 004 belongs to the second customer and
            // 002 is outside the range.
            Assert.Equal(esperados, Secuenciales(ordenes));
        }

        [Fact]
        public void ListarOrdenesFacturasPorEmpresa_DevuelveLosDocumentosConClaveDeLaEmpresa()
        {
            // Rows 001 to 003 are issued by this company, but only 001 is active with a non-empty
            // key, and 004 comes from the issuer, so the expected single result is 001.
            Documento("001", d => { d.IdEmpresa = Empresa.IdEmpresa; d.ClaveAccesoXML = "1005202401179000000000110010020000000011234567811"; });
            Documento("002", d => { d.IdEmpresa = Empresa.IdEmpresa; d.ClaveAccesoXML = ""; });
            Documento("003", d => { d.IdEmpresa = Empresa.IdEmpresa; d.ClaveAccesoXML = "1"; d.Activo = false; });
            Documento("004", d => d.ClaveAccesoXML = "2");

            var documento = new OrdenFacturacionClient().ListarOrdenesFacturasPorEmpresa().Documentos.Single();

            Assert.Equal("001", documento.Secuencial);
            // The company name and the establishment and sales point codes come from the base
            // class's company and the records created in the constructor.
            Assert.Equal(("Pruebas", "001", "002"), (documento.NombreEmpresa, documento.CodigoEstablecimiento, documento.CodigoPuntoVenta));
            // The second date field is expected as year-month-day text, and payment form 7 under
            // the name shown.
            Assert.Equal(("2024-05-10", "JP", "OTROS CON UTILIZACION DEL SISTEMA FINANCIERO"), (documento.FechaEmision2, documento.NombrePersona, documento.NombreFormaPago));
        }

        [Fact]
        public void GetConteoDocumentos_CuentaLasOrdenesPorEstado()
        {
            Ordenes();
            var cliente = new OrdenFacturacionClient();

            // Counts over the four orders the receiver can list, 001 to 004, one in each state.
            var conteo = cliente.GetConteoDocumentos(cliente.ListarOrdenesPorEmpresa(null, null, null, null, null).ToList());

            Assert.Equal((1, 1, 1, 1), (conteo.NumDocsEmitidos, conteo.NumDocsNoEnviados, conteo.NumDocsAnulados, conteo.NumDocsCobrados));
            // Orders 001 to 003, due at Fecha plus 30, are counted as expired; 004's due date lies
            // ahead.
            Assert.Equal(3, conteo.NumOrdenesCaducadas);
        }

        // The document generated from an order row, and the order's last invoicing day (days from today).
        private long Generado(int diasMaximo, bool autorizado)
        {
            // An invoice that is not a loaded order, standing for the document generated from the
            // order row.
            var id = Documento("101", d => { d.EsOrdenFacturacionCargada = false; d.IdTipoDocumento = Factura; d.DocAutorizado = autorizado; });
            using (var context = new ApoloData.Context())
            {
                // The full type name is needed because, inside Jalvotec.Logic.Tests, the simple
                // name OrdenFacturacion resolves to the namespace Jalvotec.Logic.OrdenFacturacion
                // before the file's using directives are consulted.
                context.FilasOrdenFacturacions.Add(new FilasOrdenFacturacion { IdDocumentoGenerado = id, OrdenFacturacion = new AgricolaData.Entities.OrdenFacturacion { FechaMaximaFacturacion = DateTime.Today.AddDays(diasMaximo) } });
                context.SaveChanges();
            }
            return id;
        }

        [Fact]
        public void GetListaCaducados_DevuelveLosDocumentosDeOrdenesVencidas()
        {
            var id = Generado(-1, false);

            // The model list plays the role of the requested documents; the result is expected to
            // carry the stored header's secuencial, type name and customer.
            var caducado = new OrdenFacturacionClient().GetListaCaducados(new List<DocumentoElectronicoModel> { new DocumentoElectronicoModel { IdDocumentoCabecera = id } }).Single();

            Assert.Equal((id, "101", "Factura"), (caducado.IdDocumentoCabecera, caducado.Secuencial, caducado.TipoDocumento));
            Assert.Equal("1712345678 JUAN PEREZ", caducado.NombrePersona);
        }

        [Theory]
        [InlineData(0, false, true)]
        [InlineData(3, false, true)]
        [InlineData(-1, true, true)]
        [InlineData(-1, false, false)]
        public void GetListaCaducados_DejaFueraLasVigentesAutorizadasYNoPedidas(int diasMaximo, bool autorizado, bool pedido)
        {
            // Each row leaves one condition unmet: a last day of today or later, an authorized
            // document, or a list holding id + 1 instead of the document's id. Any one of them
            // keeps the result empty, and row 0 shows a last day equal to today does not count as
            // expired.
            var id = Generado(diasMaximo, autorizado);

            var caducados = new OrdenFacturacionClient().GetListaCaducados(new List<DocumentoElectronicoModel> { new DocumentoElectronicoModel { IdDocumentoCabecera = pedido ? id : id + 1 } });

            Assert.Empty(caducados);
        }

        [Fact]
        public void ObtenerErroresDocumento_DevuelveElErrorDelDocumento()
        {
            // Only the in-memory flags and messages are read; nothing here is stored in the
            // database.
            var documento = new DocumentoElectronicoModel { DocRecibido = false, MensajeErrorDocRecibido = "CLAVE ACCESO REGISTRADA" };

            var error = new OrdenFacturacionClient().ObtenerErroresDocumento(documento).Single();

            Assert.Equal(("Recepción Documento", "CLAVE ACCESO REGISTRADA"), (error.TipoError, error.Error));
        }

        [Fact]
        public void ObtenerErroresDocumentos_AnotaElErrorDeCadaDocumento()
        {
            var documentos = new List<DocumentoElectronicoModel>
            {
                new DocumentoElectronicoModel { DocRide = false, MensajeErrorDocRide = "Sin logo" },
                new DocumentoElectronicoModel { DocXmlGenerado = false, MensajeErrorDocXmlGenerado = "XML inválido" }
            };

            // Fills ErroresDocumentos on each list element in place; the return value is not used,
            // so the assertion reads the same objects.
            new OrdenFacturacionClient().ObtenerErroresDocumentos(documentos);

            Assert.Equal(new[] { "Error Ride: Sin logo", "Error generación XML: XML inválido" }, documentos.Select(d => d.ErroresDocumentos.Single()).Select(e => e.TipoError + ": " + e.Error));
        }

        // Each step's message counts only while its flag is false; the first failing step (in this order) is the one reported.
        [Theory]
        [InlineData("Correo", false, "Envio Correo")]
        [InlineData("Autorizado", false, "Autorización Documento")]
        [InlineData("Firmado", false, "Error firma documento")]
        [InlineData("Firmado", true, null)]
        [InlineData("Firmado", null, null)]
        [InlineData("Correo,Autorizado,Recibido,Ride,Xml,Firmado", false, "Envio Correo")]
        [InlineData("Recibido,Ride,Xml,Firmado", false, "Recepción Documento")]
        [InlineData("Ride,Xml,Firmado", false, "Error Ride")]
        [InlineData("Xml,Firmado", false, "Error generación XML")]
        public void ObtenerErrores_ReportanElPrimerPasoFallido(string pasos, bool? estado, string esperado)
        {
            // A factory rather than one object, so each client method gets its own instance and
            // the list method's in-place changes cannot affect the single-document call.
            Func<DocumentoElectronicoModel> documento = () =>
            {
                var d = new DocumentoElectronicoModel();
                // Each named step gets the row's flag and a message; unnamed steps keep their
                // defaults.
                foreach (var paso in pasos.Split(','))
                    switch (paso)
                    {
                        case "Correo": (d.DocEnviar, d.MensajeErrorCorreoEnviado) = (estado, "mensaje"); break;
                        case "Autorizado": (d.DocAutorizado, d.MensajeErrorDocAutorizado) = (estado, "mensaje"); break;
                        case "Recibido": (d.DocRecibido, d.MensajeErrorDocRecibido) = (estado, "mensaje"); break;
                        case "Ride": (d.DocRide, d.MensajeErrorDocRide) = (estado, "mensaje"); break;
                        case "Xml": (d.DocXmlGenerado, d.MensajeErrorDocXmlGenerado) = (estado, "mensaje"); break;
                        case "Firmado": (d.DocFirmado, d.MensajeErrorocFirmado) = (estado, "mensaje"); break;
                    }
                return d;
            };
            var cliente = new OrdenFacturacionClient();
            var lista = new List<DocumentoElectronicoModel> { documento() };

            var errores = cliente.ObtenerErroresDocumento(documento());
            cliente.ObtenerErroresDocumentos(lista);

            // SingleOrDefault also checks that at most one error is reported even when six steps
            // fail; a true or null flag gives none, so the expected type is null.
            Assert.Equal(esperado, errores.SingleOrDefault()?.TipoError);
            Assert.Equal(esperado, lista[0].ErroresDocumentos.SingleOrDefault()?.TipoError);
        }

        [Fact]
        public void SinDocumentoOUsuarioValido_NoHayErroresNiListas()
        {
            // A null document yields an empty error list.
            Assert.Empty(new OrdenFacturacionClient().ObtenerErroresDocumento(null));

            // Replaces the connected user with a forms identity whose name identifier is the text
            // "usuario"; after this, ConsultaUsuario is expected to fail with a message and the
            // invoice listing to return null.
            HttpContext.Current.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "usuario") }, "Forms"));
            var respuesta = new OrdenFacturacionClient().ConsultaUsuario();
            Assert.False(respuesta.Exitoso);
            Assert.NotEmpty(respuesta.Mensaje);
            Assert.Null(new OrdenFacturacionClient().ListarOrdenesFacturasPorEmpresa());

            // With name identifier "2", the user id the constructor also set on the issuing
            // company, listing orders is expected to throw.
            HttpContext.Current.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "2") }, "Forms"));
            Assert.ThrowsAny<Exception>(() => new OrdenFacturacionClient().ListarOrdenesPorEmpresa(null, null, null, null, null));
        }
    }
}
