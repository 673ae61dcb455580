/*
 * Tests how EnvioDocumentosClient.GenerarDatos assembles the data for sending a document by email.
 * The constructor writes the same small PDF bytes to the two paths where the RIDE files are read
 * and inserts the client, invoice and purchase settlement they belong to; xUnit runs the
 * constructor again before each test. The invoice and settlement tests expect those bytes back,
 * with the access key as the file name and the stored sequence number, plus the client's email for
 * the invoice. For the other document types, GenerarDatos must either return null or hand back the
 * request object itself, untouched.
 */
using AgricolaData.Entities;
using Jalvotec.Models.General;
using Jalvotec.Models.General.EnvioDocumentosModel;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    // Una factura autorizada de un cliente con correo, con el RIDE donde DownloadFile lo lee, y una liquidación de compra,
    // con el suyo donde lo lee DownloadFileLiquidacion.
    public class EnvioDocumentosClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Access keys of the two documents; each one also names the PDF file that the client must
        /// return.
        /// </summary>
        private const string Clave = "1501202501179000000000110010010000000011234567811";
        private const string ClaveLiquidacion = "1501202503179000000000110010010000000071234567811";
        /// <summary>
        /// Minimal PDF header and trailer. Assert.Equal compares byte arrays element by element, so
        /// the response must carry exactly these bytes.
        /// </summary>
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");
        private readonly long idFactura, idLiquidacion;

        public EnvioDocumentosClientTests()
        {
            File.WriteAllBytes("C:\\PruebasFacturacion\\pdf\\" + Clave + ".pdf", Pdf);
            // The settlement's PDF goes in a folder built from the test company's RUC, unlike the
            // invoice's fixed folder.
            File.WriteAllBytes(@"C:\\PruebasFacturacion\\" + Empresa.Ruc + "\\LD\\pdf\\" + ClaveLiquidacion + ".pdf", Pdf);
            using (var context = new ApoloData.Context())
            {
                var cliente = context.Personas.Add(new Persona { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdUsuario = IdUsuario, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", Correo = "juan@correo.ec", EsCliente = true, FechaCreacion = DateTime.Now });
                // Saved first so that the generated IdPersona exists before the invoice points to
                // it.
                context.SaveChanges();
                // The invoice is flagged as authorized with its RIDE available, which is the state
                // whose data the first test expects back.
                var factura = context.DocumentoCabecera.Add(new DocumentoCabecera { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdPersona = cliente.IdPersona, IdTipoDocumento = 2, Secuencial = "001-001-000000001", ClaveAccesoXML = Clave, DocAutorizado = true, DocRide = true, FechaEmision = DateTime.Today, FechaCreacion = DateTime.Now });
                var liquidacion = context.DocumentoCabeceraLiquidaciones.Add(new DocumentoCabeceraLiquidacion { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdTipoDocumento = 1, Secuencial = "001-001-000000007", ClaveAccesoXML = ClaveLiquidacion, FechaEmision = DateTime.Today, FechaCreacion = DateTime.Now });
                // Saving assigns both document ids, which the tests pass as IdDocumento.
                context.SaveChanges();
                (idFactura, idLiquidacion) = (factura.IdDocumentoCabecera, liquidacion.IdDocumentoCabeceraLiquidacion);
            }
        }

        [Fact]
        public void GenerarDatos_FacturaAutorizada_DevuelveRideNumeroYCorreo()
        {
            var peticion = new EnviarDocumentoDocumentoModel { IdDocumento = idFactura, Tipo = TiposDocumento.Factura };

            var respuesta = new EnvioDocumentosClient().GenerarDatos(peticion);

            Assert.Equal(Pdf, respuesta.Archivo);
            Assert.Equal((Clave + ".pdf", "001-001-000000001", "juan@correo.ec"), (respuesta.NombreArchivo, respuesta.Secuencial, respuesta.Correo));
        }

        [Fact]
        public void GenerarDatos_Liquidacion_DevuelveSuNumero()
        {
            var respuesta = new EnvioDocumentosClient().GenerarDatos(new EnviarDocumentoDocumentoModel { IdDocumento = idLiquidacion, Tipo = TiposDocumento.Liquidacion });

            Assert.Equal("001-001-000000007", respuesta.Secuencial);
            Assert.Equal(Pdf, respuesta.Archivo);
            Assert.Equal(ClaveLiquidacion + ".pdf", respuesta.NombreArchivo);
        }

        /// <summary>
        /// Cotizacion must yield null, and the four other types must return the request instance
        /// itself. In every case Archivo and Secuencial stay null and the caller's Correo is kept.
        /// </summary>
        [Theory]
        [InlineData(TiposDocumento.Cotizacion, false)]
        [InlineData(TiposDocumento.Anexo, true)]
        [InlineData(TiposDocumento.LetrasDeCambio, true)]
        [InlineData(TiposDocumento.NotaCredito, true)]
        [InlineData(TiposDocumento.NotaDebito, true)]
        public void GenerarDatos_OtrosTipos_NadaOLaPeticionComoVino(TiposDocumento tipo, bool devuelvePeticion)
        {
            var peticion = new EnviarDocumentoDocumentoModel { IdDocumento = idFactura, Tipo = tipo, Correo = "otro@correo.ec" };

            var respuesta = new EnvioDocumentosClient().GenerarDatos(peticion);

            // Assert.Same with a null expectation passes only when the response is null too.
            Assert.Same(devuelvePeticion ? peticion : null, respuesta);
            Assert.Equal((null, null, "otro@correo.ec"), (peticion.Archivo, peticion.Secuencial, peticion.Correo));
        }
    }
}
