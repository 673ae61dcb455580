/*
 * Runs DocElectFacturaClass against a local SRI stub. The constructor starts the stub on the
 * configured port and seeds a customer, a product, an invoice header of 200 + 30 = 230 and one 2 x
 * 100 line. It also adds the user's e-signature row, pointing at a certificate built once per run.
 * Each test first sets the SRI environment through Ambiente, then runs generation, signing,
 * sending and authorization. It checks the flags, the access key, the saved XML, the RIDE PDF and
 * what the stub received, with helpers rereading or altering the header through fresh contexts.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.Clases;
using SriWebServices;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using WebApiRest.Services;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Una factura de 2 x 100 con IVA 15 %, pagada con tarjeta de crédito, del cliente de la empresa de pruebas, y la firma electrónica del usuario:
    // un PKCS#12 autofirmado hecho al correr. El SRI es el sustituto de stubs/SriWebServices en 127.0.0.1.
    public class DocElectFacturaClassTests : BaseDatosPrueba
    {
        private const string ClaveFirma = "clave-firma";
        /// <summary>
        /// Lazy and static, so the certificate file is written once per test run and every instance
        /// stores the same path.
        /// </summary>
        private static readonly Lazy<string> RutaFirma = new Lazy<string>(CrearCertificado);
        private readonly long idDocumento;

        public DocElectFacturaClassTests()
        {
            // Started in every test instance before any SRI call; the port comes from the
            // PuertoSri app setting.
            ServicioSri.Iniciar(int.Parse(ConfigurationManager.AppSettings["PuertoSri"]));
            using (var context = new ApoloData.Context())
            {
                var cliente = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", Direccion = "Av. Amazonas 123", Correo = "juan@correo.ec", EsCliente = true, FechaCreacion = DateTime.Now });
                var producto = context.Productos.Add(new Producto { Activo = true, IdEmpresa = Empresa.IdEmpresa, Codigo = "P001", Nombre = "Servicio de asesoría", Precio = 100m, IdImpuesto = 6, IdTipoArticulo = 2, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                // The header totals match the line: 2 x 100 = 200, plus 30 of tax, gives 230.
                // Tests break that match by changing only ComprobantevTotal.
                var documento = context.DocumentoCabecera.Add(new DocumentoCabecera { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdPersona = cliente.IdPersona, Secuencial = "001-001-000000001", FechaEmision = DateTime.Today, IdFormaPago = 6, ComprobantevSubtotal = 200m, ComprobantevIvatotal = 30m, ComprobantevTotal = 230m, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                context.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = documento.IdDocumentoCabecera, IdProducto = producto.IdProducto, Cantidad = 2, Precio = 100m, SubTotal = 200m, Total = 200m, FechaCreacion = DateTime.Now });
                // Links the signature to the test user; deactivating this row is how the error
                // test reaches the missing-signature message.
                context.Tbdatosfacturacionelectronicas.Add(new Tbdatosfacturacionelectronica { Activo = true, IdUsuario = IdUsuario, RutaFirma = RutaFirma.Value, ClaveFirma = ClaveFirma });
                context.SaveChanges();
                idDocumento = documento.IdDocumentoCabecera;
            }
        }

        // Mono no trae CertificateRequest: el certificado y el PKCS#12 se arman con Mono.Security, como makecert.
        private static string CrearCertificado()
        {
            // The same 2048-bit key signs the certificate and goes into the PKCS#12, so issuer and
            // subject are one entity.
            var rsa = new RSACryptoServiceProvider(2048);
            var constructor = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 },
                IssuerName = "CN=EMPRESA DE PRUEBAS S.A.",
                SubjectName = "CN=EMPRESA DE PRUEBAS S.A.",
                NotBefore = DateTime.Now.AddDays(-1),
                NotAfter = DateTime.Now.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256"
            };
            // Protected with ClaveFirma, the same password the seeded signature row stores, so the
            // client can open the file with it.
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = ClaveFirma };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(constructor.Sign(rsa)));
            pkcs12.AddPkcs8ShroudedKeyBag(rsa);
            // Written to the working directory under a fixed name; the full path returned is what
            // the signature row stores.
            File.WriteAllBytes("firma-pruebas.p12", pkcs12.GetBytes());
            return Path.GetFullPath("firma-pruebas.p12");
        }

        // AppSettings de Mono da una copia en cada lectura: el valor se cambia en la configuración que guarda el sistema.
        private static void Ambiente(string valor)
        {
            // Reaches the private configSystem field and its Configuration property by name. The
            // setting is process-wide, so each test sets it itself instead of inheriting the
            // previous test's value.
            var sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var configuracion = (Configuration)sistema.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sistema);
            configuracion.AppSettings.Settings["AmbienteSri"].Value = valor;
        }

        private DocumentoCabecera Documento()
        {
            using (var context = new ApoloData.Context())
                return context.DocumentoCabecera.Single(c => c.IdDocumentoCabecera == idDocumento);
        }

        /// <summary>
        /// Changes only the header total and leaves the lines as they are.
        /// </summary>
        private void CambiarTotal(decimal total)
        {
            using (var context = new ApoloData.Context())
            {
                context.DocumentoCabecera.Single(c => c.IdDocumentoCabecera == idDocumento).ComprobantevTotal = total;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Environment 1 with one line gives a one-page RIDE. Environment 2 with 60 lines of 230
        /// each gives two pages, and only that case is expected to reach the stub during this call.
        /// </summary>
        [Theory]
        [InlineData("1", 1, 1)]
        [InlineData("2", 60, 2)]
        public async Task RecepcionyAutorizacionSRI_AutorizaLaFacturaYDejaSusArchivos(string ambiente, int lineas, int paginas)
        {
            Ambiente(ambiente);
            using (var context = new ApoloData.Context())
            {
                var detalle = context.DocumentoDetalles.Single(d => d.IdDocumentoCabecera == idDocumento);
                // Starts at 1 because the seeded line already counts, so lineas is the total line
                // count.
                for (int i = 1; i < lineas; i++)
                    context.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = idDocumento, IdProducto = detalle.IdProducto, Cantidad = 2, Precio = 100m, SubTotal = 200m, Total = 200m, FechaCreacion = DateTime.Now });
                context.SaveChanges();
            }
            // Keeps the header total equal to 230 per line.
            CambiarTotal(230m * lineas);
            var respuesta = await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);

            // The result holds one entry: the key is success, and the value is the message shown
            // if it fails.
            Assert.True(respuesta.Keys.Single(), respuesta.Values.Single());
            var documento = Documento();
            // The key is 49 digits: 8 date + 2 type + 13 RUC + 1 environment + 3 + 3 + 9
            // secuencial + 8 + 1 + the check digit. Index 23 is therefore the environment digit.
            Assert.Equal(49, documento.ClaveAccesoXML.Length);
            Assert.Equal(ambiente, documento.ClaveAccesoXML.Substring(23, 1));
            Assert.True(documento.DocXmlGenerado && documento.DocFirmado && documento.DocAutorizado && documento.DocRide);
            Assert.Equal(ambiente == "2", ServicioSri.Recibidos.ContainsKey(documento.ClaveAccesoXML));
            var cliente = new DocumentosElectronicosClient();
            var xml = cliente.DownloadFile(idDocumento, "xml");
            var autorizado = File.ReadAllText(CFuncionesComprobantesElectronicos.RutaArchivo(documento.pathDocAutorizado));
            Assert.Contains("<estado>AUTORIZADO</estado>", autorizado);
            Assert.Contains("<formaPago>19</formaPago>", autorizado);
            Assert.Equal(documento.ClaveAccesoXML + ".xml", xml.Ruta);
            // The PDF is opened only to read its page count.
            using (var ride = PdfSharpCore.Pdf.IO.PdfReader.Open(new MemoryStream(cliente.DownloadFile(idDocumento, "pdf").Datos), PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.InformationOnly))
                Assert.Equal(paginas, ride.PageCount);
        }

        [Fact]
        public async Task EnviarFacturaSri_EnviaLaFacturaFirmadaYQuedaAutorizada()
        {
            Ambiente("1");
            // Generates and signs first; EnviarFacturaSri then sends the signed invoice even in
            // environment 1, so the stub holds its access key afterwards.
            await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);

            var respuesta = await new DocElectFacturaClass().EnviarFacturaSri(idDocumento, IdUsuario);

            Assert.Equal("AUTORIZADO", respuesta[true]);
            Assert.True(ServicioSri.Recibidos.ContainsKey(Documento().ClaveAccesoXML));
        }

        [Fact]
        public async Task AutorizacionPrueba_ConsultaLaAutorizacionDeLaFacturaEnviada()
        {
            Ambiente("1");
            await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            await new DocElectFacturaClass().EnviarFacturaSri(idDocumento, IdUsuario);

            // Looks the document up by id; AutorizacionDto.Id is an int, hence the cast.
            var respuesta = await new DocElectFacturaClass().AutorizacionPrueba(new AutorizacionDto { Id = (int)idDocumento });

            Assert.Equal("AUTORIZADO", respuesta.RespuestaAutorizacion);
            Assert.True(Documento().DocAutorizado);
        }

        /// <summary>
        /// A total of 230 matches the lines plus tax, so the invoice is authorized. A total of 250
        /// differs, and ERROR EN DIFERENCIAS is stored as the rejection message.
        /// </summary>
        [Theory]
        [InlineData(230, true, null)]
        [InlineData(250, false, "ERROR EN DIFERENCIAS")]
        public async Task AutorizacionComprobanteoffline_GuardaLaRespuestaDelSri(decimal total, bool autorizado, string mensaje)
        {
            Ambiente("1");
            CambiarTotal(total);
            await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            var clave = Documento().ClaveAccesoXML;
            // Submits the signed file to the stub first, so the offline authorization has a
            // received document to answer for.
            Assert.Equal("RECIBIDA", new CFuncionesComprobantesElectronicos().RecepcionComprobantePrueba("C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + clave + ".xml").Estado);

            using (var context = new ApoloData.Context())
                Assert.Equal(autorizado, await new DocElectFacturaClass().AutorizacionComprobanteoffline(context, clave, idDocumento, clave, IdUsuario));

            var documento = Documento();
            Assert.Equal((autorizado, mensaje), (documento.DocAutorizado, documento.MensajeErrorDocAutorizado));
        }

        // El reporte del RIDE falla (un usuario sin empresa) tras guardar la respuesta del SRI: autorizada, o no autorizada
        // porque el SRI no la recibió.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task AutorizacionComprobanteoffline_FallaDelReporteTrasLaRespuesta(bool autorizada)
        {
            Ambiente("1");
            await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            var clave = Documento().ClaveAccesoXML;
            if (autorizada)
                new CFuncionesComprobantesElectronicos().RecepcionComprobantePrueba("C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + clave + ".xml");

            using (var context = new ApoloData.Context())
                Assert.Equal(autorizada, await new DocElectFacturaClass().AutorizacionComprobanteoffline(context, clave, idDocumento, clave, 999));

            var documento = Documento();
            Assert.Equal((autorizada, autorizada), (documento.DocAutorizado, documento.pathDocAutorizado != ""));
        }

        [Theory]
        [InlineData("empresa", "Ocurrió un error. La direccion de la empresa no debe estar vacia.")]
        [InlineData("cliente", "Ocurrió un error. La direccion del cliente no debe estar vacia.")]
        [InlineData("sinCliente", "Ocurrió un error. La direccion del cliente no debe estar vacia.")]
        [InlineData("secuencial", "Ocurrió un error inesperado. Error: ")]
        public async Task RecepcionyAutorizacionSRI_DatosIncompletos_NoLaAutoriza(string falta, string mensaje)
        {
            Ambiente("1");
            using (var context = new ApoloData.Context())
            {
                var documento = context.DocumentoCabecera.Find(idDocumento);
                // Each case removes one required piece: the company address, the customer address,
                // the customer itself, or the dashes of the seeded secuencial. Each must stop
                // before an access key is saved.
                switch (falta)
                {
                    case "empresa": documento.Empresa.Direccion = ""; break;
                    case "cliente": documento.Persona.Direccion = ""; break;
                    case "sinCliente": documento.IdPersona = null; break;
                    case "secuencial": documento.Secuencial = "001001000000001"; break;
                }
                context.SaveChanges();
            }

            var respuesta = await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);

            Assert.StartsWith(mensaje, respuesta[false]);
            Assert.Equal((null, false), (Documento().ClaveAccesoXML, Documento().DocAutorizado));
        }

        [Fact]
        public void Modulo11_DaElDigitoVerificadorDeUnaClaveConocida()
        {
            // Fields appear in the key in this order: date, type, RUC, environment, PtoEmision,
            // Sucursal, secuencial and Digito8, then a 1 and the verifier digit 3, for 49 digits
            // in all.
            var modulo11 = new DocElectFacturaClass().Modulo11(new Modulo11DTO { Fecha = "21102011", TipoComprobante = "01", RucEmpresa = "1792146739001", Ambiente = "1", PtoEmision = "002", Sucursal = "001", Secuencial = "000000001", Digito8 = "12345678" });

            Assert.Equal("2110201101179214673900110020010000000011234567813", modulo11.ClaveAcceso);
        }

        [Fact]
        public async Task Errores_SinFirmaDocumentoInexistenteYComprobanteDevuelto()
        {
            Ambiente("2");
            // A missing document id gives the generic unexpected-error message, and
            // AutorizacionPrueba returns null instead of a response.
            var sinDocumento = await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, 999);
            Assert.StartsWith("Ocurrió un error inesperado. Error:", sinDocumento[false]);
            Assert.Null(await new DocElectFacturaClass().AutorizacionPrueba(new AutorizacionDto { Id = 999 }));

            using (var context = new ApoloData.Context())
            {
                // With the only signature row inactive, the client stops with the
                // missing-signature message.
                context.Tbdatosfacturacionelectronicas.Single().Activo = false;
                context.SaveChanges();
            }
            var sinFirma = await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            Assert.Equal("Ocurrió un error. No se encontró la firma electrónica.", sinFirma[false]);

            using (var context = new ApoloData.Context())
            {
                context.Tbdatosfacturacionelectronicas.Single().Activo = true;
                context.SaveChanges();
            }
            // The invoice is sent once in environment 2, then again. The second call still reports
            // success, but the header is marked not received and stores the stub's message for a
            // repeated access key.
            await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            var reenvio = await new DocElectFacturaClass().RecepcionyAutorizacionSRI(IdUsuario, idDocumento);
            Assert.True(reenvio.Keys.Single());
            var documento = Documento();
            Assert.False(documento.DocRecibido);
            Assert.StartsWith("DEVUELTA: CLAVE ACCESO REGISTRADA", documento.MensajeErrorDocRecibido);
        }
    }
}
