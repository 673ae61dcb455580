/*
 * Runs a whole invoice flow in one console process. It deletes the configured database file, seeds
 * a company and its user link, and builds a signed-in request on HttpContext.Current. It then
 * creates a customer and a product through the clients and lists them. Next it adds an
 * establishment, a point of sale, a document sequence and a self-made PKCS#12 signature, creates
 * an invoice for the product, starts ServicioSri and sends the invoice, printing each step's
 * result. Each step reads rows saved by the steps before it, so the order can't be changed freely.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic;
using Jalvotec.Logic.Clases;
using Jalvotec.Logic.Productos;
using Jalvotec.Models;
using SriWebServices;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Web;

namespace Jalvotec.Example
{
    // Plays the web application's part: a new database with one company, its user signed in on HttpContext.Current,
    // and the controllers' calls to the clients.
    internal static class Program
    {
        private static void Main()
        {
            // One user id serves as the company owner, the company link, the NameIdentifier claim
            // and the signature row; they must all match.
            const long idUsuario = 1;
            // Deletes the file named by the BaseDatos setting so each run starts over; File.Delete
            // does nothing when the file is absent but throws if the setting is null.
            File.Delete(ConfigurationManager.AppSettings["BaseDatos"]);
            using (var context = new ApoloData.Context())
            {
                var empresa = context.Empresas.Add(new Empresa { Activo = true, IdUsuario = idUsuario, Ruc = "1790000000001", RazonSocial = "COMERCIAL EJEMPLO S.A.", NombreComercial = "Ejemplo", Direccion = "Quito", NumDecimales = 2, FechaCreacion = DateTime.Now });
                // Saved at once because the generated IdEmpresa only exists after SaveChanges, and
                // the link row below needs it.
                context.SaveChanges();
                context.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdUsuario = idUsuario, IdEmpresa = empresa.IdEmpresa, TodosEstablecimientos = true, FechaCreacion = DateTime.Now });
                context.SaveChanges();
            }
            // System.Web reads .appPath and .appVPath from the AppDomain, so they are set before
            // HttpRequest and HttpContext are built outside a web host.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // A non-empty authentication type ("Forms") makes the identity authenticated; the
            // NameIdentifier claim carries idUsuario as text.
            HttpContext.Current.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, idUsuario.ToString()), new Claim(ClaimTypes.Name, "usuario@ejemplo.ec") }, "Forms"));

            // Each client result has Exitoso, and Mensaje is printed in its place on failure.
            var cliente = new PersonasClient().CrearPersona(new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", NombreComercial = "JP", Direccion = "Av. Amazonas 123", Correo = "juan@correo.ec", EsCliente = true });
            Console.WriteLine("CrearPersona: " + (cliente.Exitoso ? "registrada" : cliente.Mensaje));
            var producto = new ProductosClient().CrearProducto(new ItemProductoViewModel { Codigo = "P001", Nombre = "Servicio de asesoría", Precio = 100m, IdTipoArticulo = 2, IdUnidadMedida = 1, IdCategoria = 1, IdImpuesto = 6, ProductoIva = true });
            Console.WriteLine("CrearProducto: " + (producto.Exitoso ? "registrado" : producto.Mensaje));

            // Reads back the user's persons to show the one just created.
            foreach (var persona in new PersonasClient().GetPersonas(idUsuario))
                Console.WriteLine($"Cliente {persona.IdPersona}: {persona.Ruc} {persona.RazonSocial} ({persona.NombreTipoIdentificacion})");
            foreach (var item in new ProductosClient().ListarProductos(null).Productos)
                Console.WriteLine($"Producto {item.IdProducto}: {item.Codigo} {item.Nombre} {item.Precio} {item.NombreImpuesto}");

            // Factura del cliente por el producto, firmada con el certificado del usuario y enviada al SRI (el sustituto local).
            using (var context = new ApoloData.Context())
            {
                // First throws on an empty table; here it finds the company saved at the start.
                var empresa = context.Empresas.First();
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, Codigo = "001", Direccion = "Quito", IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, Nombre = "Matriz", FechaCreacion = DateTime.Now });
                // Saved before the point of sale is built so IdEstablecimiento is set; the same
                // holds for IdPuntoVenta and the sequence row.
                context.SaveChanges();
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, Codigo = "001", IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdUsuario = idUsuario, Nombre = "Caja", FechaCreacion = DateTime.Now });
                context.SaveChanges();
                // A counter starting at 1, keyed by company, establishment, point of sale and
                // document type 2.
                context.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 2, SecuenciaDocumento = 1 });
                // RutaFirma gets the absolute path of the .p12 file, and ClaveFirma gets the same
                // password that encrypted it.
                context.Tbdatosfacturacionelectronicas.Add(new Tbdatosfacturacionelectronica { Activo = true, IdUsuario = idUsuario, RutaFirma = CrearFirma("clave-firma"), ClaveFirma = "clave-firma" });
                context.SaveChanges();
            }
            // First throws here if CrearPersona above failed, because no person would be listed.
            var idCliente = new PersonasClient().GetPersonas(idUsuario).First().IdPersona;
            // Likewise, this throws if CrearProducto failed and the list is empty.
            var idProducto = new ProductosClient().ListarProductos(null).Productos.First().IdProducto;
            using (var context = new ApoloData.Context())
            {
                // FormaPagos.First throws if no payment method row exists, and none is added here.
                // Items uses a collection initializer, which adds to a list the model must already
                // hold. Two units at 100 give a line of 200 before any tax.
                var factura = new DocumentosElectronicosClient().CrearDocumento(new DocumentoElectronicoModel
                {
                    FechaEmision = DateTime.Today, FechaVencimiento = DateTime.Today.AddDays(30), DiasCredito = 30, IdFormaPago = context.FormaPagos.First().IdFormaPago,
                    IdEstablecimiento = context.Establecimientos.First().IdEstablecimiento, IdPuntoVenta = context.PuntoVentas.First().IdPuntoVenta, IdPersona = idCliente,
                    Descripcion = "Asesoría", Items = { new ItemDocumentCabeceraModel { IdProducto = idProducto, IdImpuesto = 6, Cantidad = 2, Precio = 100m, Descripcion = "Servicio de asesoría", Fecha = DateTime.Today } }
                });
                Console.WriteLine("CrearDocumento: " + (factura.Exitoso ? "registrada" : factura.Mensaje));
                // Loads the stored invoice by the id CrearDocumento returned, to print its
                // sequence number and totals.
                var datos = new DocumentosElectronicosClient().GetDatosDocumentElectronico(factura.IdDocumentoCabecera);
                Console.WriteLine($"Factura {datos.Secuencial}: subtotal {datos.ComprobantevSubtotal12:N2} IVA {datos.ComprobantevIvatotal:N2} total {datos.ComprobantevTotal:N2}");

                // Started before the send; int.Parse throws if PuertoSri is missing or is not a
                // number.
                ServicioSri.Iniciar(int.Parse(ConfigurationManager.AppSettings["PuertoSri"]));
                // .Result blocks until the task ends. Single throws unless exactly one pair comes
                // back, with Key as the success flag and Value as the message.
                var respuesta = new DocElectFacturaClass().RecepcionyAutorizacionSRI(idUsuario, factura.IdDocumentoCabecera).Result.Single();
                // This context has not tracked the row before, so it is queried now and shows the
                // status fields written during the send.
                var documento = context.DocumentoCabecera.Single(c => c.IdDocumentoCabecera == factura.IdDocumentoCabecera);
                Console.WriteLine($"RecepcionyAutorizacionSRI de la factura {documento.Secuencial} por {documento.ComprobantevTotal}: {(respuesta.Key ? "enviada" : respuesta.Value)}; clave {documento.ClaveAccesoXML}");
                Console.WriteLine($"Recibida {documento.DocRecibido}, autorizada {documento.DocAutorizado} {documento.FechaAutorizacion} {documento.MensajeErrorDocRecibido}{documento.MensajeErrorDocAutorizado}, RIDE {documento.pathDocRide}");
            }
        }

        // El certificado de firma electrónica (PKCS#12) del usuario: uno autofirmado, hecho con Mono.Security.
        private static string CrearFirma(string clave)
        {
            // A 2048-bit key pair: the public half goes into the certificate, and the private half
            // goes into the PKCS#12 file.
            var rsa = new RSACryptoServiceProvider(2048);
            // Version 3 certificate with issuer equal to subject, signed by its own key. It is
            // valid from a day ago, so it already holds when used, and for one year.
            var constructor = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = new byte[] { 1, 2, 3, 4 }, IssuerName = "CN=COMERCIAL EJEMPLO S.A.", SubjectName = "CN=COMERCIAL EJEMPLO S.A.",
                NotBefore = DateTime.Now.AddDays(-1), NotAfter = DateTime.Now.AddYears(1), SubjectPublicKey = rsa, Hash = "SHA256"
            };
            // The password encrypts the PKCS#12 contents and must equal the ClaveFirma stored
            // beside the path.
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = clave };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(constructor.Sign(rsa)));
            // Adds the private key, encrypted with the password, so the file can be used to sign.
            pkcs12.AddPkcs8ShroudedKeyBag(rsa);
            // Written under a fixed name in the current directory, replacing any earlier run's
            // file; GetFullPath resolves that same relative name to an absolute path.
            File.WriteAllBytes("firma-ejemplo.p12", pkcs12.GetBytes());
            return Path.GetFullPath("firma-ejemplo.p12");
        }
    }
}
