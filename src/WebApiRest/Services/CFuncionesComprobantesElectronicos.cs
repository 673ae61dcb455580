/*
 * Builds the SRI factura XML for a stored document and sends a signed comprobante through the SRI
 * reception and authorization SOAP services. FacturaXml returns unsigned XML text.
 * enviarDocumentosElectronicosPrueba starts from the signed file path recorded in TbrutasXmls,
 * posts it through RecepcionComprobantePrueba, then asks AutorizacionComprobantePrueba for the
 * result and, on AUTORIZADO, writes the wrapped file with xmlAutorizado. Both SOAP calls go
 * through EnviarSoap, whose errors propagate.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ApoloData;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WebApiRest.Services
{
    public class CFuncionesComprobantesElectronicos
    {
        // Comprobante "factura" (versión 1.1.0 del SRI) del documento, sin firmar.
        public string FacturaXml(long IdDocumentoCabecera, int IdUsuario, string claveAcceso)
        {
            // Everything read from documento, its company, buyer and products must happen inside
            // this block, because the context is disposed when it ends.
            using (Context context = new Context())
            {
                // The user's first active company link picks the company, and the document must
                // belong to it; a document of another company is reported as not found.
                var usuarioEmpresa = context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var documento = context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                if (documento == null)
                    throw new Exception("No se encontró el documento " + IdDocumentoCabecera);

                var empresa = documento.Empresa;
                var cliente = documento.Persona;
                // Expects three dash-separated parts: "001-002-000000123" gives estab 001, ptoEmi
                // 002 and secuencial 000000123. Fewer parts throw IndexOutOfRangeException.
                var secuencial = documento.Secuencial.Split('-');
                // In a 49-character access key the date takes 8 characters, the document type 2
                // and the RUC 13, so index 23 is the environment digit; any other key falls back
                // to the AmbienteSri setting.
                string ambiente = claveAcceso != null && claveAcceso.Length == 49 ? claveAcceso.Substring(23, 1) : ConfigurationManager.AppSettings["AmbienteSri"];
                // Time part dropped so the comparison below lines up with the truncated dates of
                // each tax period.
                DateTime fechaEmision = documento.FechaEmision.Date;
                var detalles = context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera).ToList();

                var factura = new XElement("factura", new XAttribute("id", "comprobante"), new XAttribute("version", "1.1.0"),
                    new XElement("infoTributaria",
                        new XElement("ambiente", ambiente),
                        new XElement("tipoEmision", "1"),
                        new XElement("razonSocial", empresa.RazonSocial),
                        new XElement("nombreComercial", empresa.NombreComercial),
                        new XElement("ruc", empresa.Ruc),
                        new XElement("claveAcceso", claveAcceso),
                        new XElement("codDoc", "01"),
                        new XElement("estab", secuencial[0]),
                        new XElement("ptoEmi", secuencial[1]),
                        new XElement("secuencial", secuencial[2].Trim()),
                        new XElement("dirMatriz", documento.DireccionMatriz ?? empresa.Direccion)));

                var totalConImpuestos = new XElement("totalConImpuestos");
                var elementosDetalle = new XElement("detalles");
                // Groups by tax code: slot 0 sums the taxable bases, slot 1 the rounded tax
                // values, and each code becomes one totalImpuesto.
                var totalesImpuesto = new Dictionary<string, decimal[]>();
                decimal totalSinImpuestos = 0, totalDescuento = 0;
                foreach (var item in detalles)
                {
                    // El impuesto del producto a la fecha de emisión, como lo tomó la factura al calcular sus totales.
                    var impuesto = context.ImpuestoByDates.Where(x => x.Activo && x.IdProducto == item.IdProducto && DbFunctions.TruncateTime(x.FechaInicio) <= fechaEmision && fechaEmision <= DbFunctions.TruncateTime(x.FechaFin))
                        .Select(x => x.Impuesto).FirstOrDefault() ?? item.Producto.Impuesto;
                    // The stored line total serves as both taxable base and
                    // precioTotalSinImpuesto.
                    decimal baseImponible = item.Total;
                    decimal tarifa = Convert.ToDecimal(impuesto.Tarifa);
                    // Tax is rounded per line, half to even, then summed, so totals can differ
                    // from taxing the sum: two lines of 0.04 at 12 give 0.0048 each, 0.00 after
                    // rounding, while 0.08 at 12 would give 0.01.
                    decimal valor = Math.Round(baseImponible * tarifa / 100, 2);
                    totalSinImpuestos += baseImponible;
                    // Convert.ToDecimal turns a null discount into 0.
                    totalDescuento += Convert.ToDecimal(item.ValorDescuento);
                    if (!totalesImpuesto.ContainsKey(impuesto.Codigo))
                        totalesImpuesto[impuesto.Codigo] = new decimal[2];
                    totalesImpuesto[impuesto.Codigo][0] += baseImponible;
                    totalesImpuesto[impuesto.Codigo][1] += valor;

                    elementosDetalle.Add(new XElement("detalle",
                        new XElement("codigoPrincipal", item.Producto?.Codigo ?? item.IdProducto.ToString()),
                        new XElement("descripcion", item.DetalleDocumento ?? item.Producto?.Nombre),
                        new XElement("cantidad", Numero(item.Cantidad)),
                        new XElement("precioUnitario", Numero(item.Precio)),
                        new XElement("descuento", Numero(Convert.ToDecimal(item.ValorDescuento))),
                        new XElement("precioTotalSinImpuesto", Numero(baseImponible)),
                        new XElement("impuestos", new XElement("impuesto",
                            new XElement("codigo", "2"),
                            new XElement("codigoPorcentaje", impuesto.Codigo),
                            new XElement("tarifa", Numero(tarifa)),
                            new XElement("baseImponible", Numero(baseImponible)),
                            new XElement("valor", Numero(valor))))));
                }
                foreach (var total in totalesImpuesto)
                {
                    totalConImpuestos.Add(new XElement("totalImpuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", total.Key),
                        new XElement("baseImponible", Numero(total.Value[0])),
                        new XElement("valor", Numero(total.Value[1]))));
                }

                string identificacion = cliente.Ruc ?? cliente.Identificacion;
                // Chosen from the identification alone: all nines gives 07, 13 characters 04, 10
                // characters 05, anything else 06; "0912345678" gives 05. If both Ruc and
                // Identificacion are null, Length throws here.
                string tipoIdentificacion = identificacion == "9999999999999" ? "07" : identificacion.Length == 13 ? "04" : identificacion.Length == 10 ? "05" : "06";
                // Appended after infoTributaria and before detalles and infoAdicional, which fixes
                // the output order. importeTotal and the single pago use the stored
                // ComprobantevTotal, not the sums above, and formaPago falls back to 01.
                factura.Add(new XElement("infoFactura",
                    new XElement("fechaEmision", documento.FechaEmision.ToString("dd/MM/yyyy")),
                    new XElement("dirEstablecimiento", documento.DireccionSucursal ?? empresa.Direccion),
                    new XElement("obligadoContabilidad", empresa.ObligadoLlevarContabilidad ? "SI" : "NO"),
                    new XElement("tipoIdentificacionComprador", tipoIdentificacion),
                    new XElement("razonSocialComprador", cliente.RazonSocial),
                    new XElement("identificacionComprador", identificacion),
                    new XElement("direccionComprador", cliente.Direccion),
                    new XElement("totalSinImpuestos", Numero(totalSinImpuestos)),
                    new XElement("totalDescuento", Numero(totalDescuento)),
                    totalConImpuestos,
                    new XElement("propina", "0.00"),
                    new XElement("importeTotal", Numero(documento.ComprobantevTotal)),
                    new XElement("moneda", "DOLAR"),
                    new XElement("pagos", new XElement("pago",
                        new XElement("formaPago", documento.FormaPago?.Codigo ?? "01"),
                        new XElement("total", Numero(documento.ComprobantevTotal))))));
                factura.Add(elementosDetalle);
                // Null address or email become empty strings, so both campoAdicional elements are
                // always written.
                factura.Add(new XElement("infoAdicional",
                    new XElement("campoAdicional", new XAttribute("nombre", "Direccion"), cliente.Direccion ?? ""),
                    new XElement("campoAdicional", new XAttribute("nombre", "Email"), cliente.Correo ?? "")));

                // The declaration is prepended as text and the body written without indentation;
                // the text says UTF-8, so whoever saves it must write UTF-8 bytes.
                return new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + factura.ToString(SaveOptions.DisableFormatting);
            }
        }

        // Envía al SRI de pruebas la factura ya firmada y consulta su autorización.
        public async Task<Dictionary<bool, string>> enviarDocumentosElectronicosPrueba(Context context, long IdDocumentoCabecera, long IdUsuario, string tipo, string nombreDocumento)
        {
            // Gets exactly one entry per call: key true only when the SRI answers AUTORIZADO,
            // otherwise false with a message.
            var respuesta = new Dictionary<bool, string>();
            // Unlike FacturaXml this lookup has no company filter; the id alone selects the
            // document.
            var documento = context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
            if (documento == null)
            {
                respuesta.Add(false, "No se encontró el documento " + nombreDocumento);
                return respuesta;
            }
            // The signed file must be both recorded and present on disk, or nothing is sent.
            var rutas = context.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == IdDocumentoCabecera);
            if (rutas == null || string.IsNullOrEmpty(rutas.RutaFirmado) || !File.Exists(rutas.RutaFirmado))
            {
                respuesta.Add(false, "El documento " + nombreDocumento + " no está firmado.");
                return respuesta;
            }

            // A SOAP or network error throws out of this method before any change is saved.
            var recepcion = RecepcionComprobantePrueba(rutas.RutaFirmado);
            // Any estado other than RECIBIDA, a missing one included, counts as not received.
            documento.DocRecibido = recepcion.Estado == "RECIBIDA";
            documento.MensajeErrorDocRecibido = recepcion.Mensaje;
            if (!documento.DocRecibido)
            {
                // Saved before returning so the rejection state and message persist.
                await context.SaveChangesAsync();
                respuesta.Add(false, recepcion.Estado + ": " + recepcion.Mensaje);
                return respuesta;
            }

            // Asked right after reception; a reply with no autorizaciones or no autorizacion
            // leaves this null, which takes the not-authorized branch.
            var autorizacion = AutorizacionComprobantePrueba(documento.ClaveAccesoXML).Comprobantes?.Autorizacion;
            if (autorizacion != null && autorizacion.Estado == "AUTORIZADO")
            {
                // Fixed folder with the file named by access key, so sending the same document
                // again overwrites it.
                string rutaAutorizado = @"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml";
                // The date goes through DateTime.ToString(), so its format follows the server's
                // current culture.
                xmlAutorizado(rutas.RutaFirmado, rutaAutorizado, autorizacion.Estado, autorizacion.NumeroAutorizacion, autorizacion.FechaAutorizacion.ToString());
                rutas.RutaAutorizado = rutaAutorizado;
                documento.pathDocAutorizado = rutaAutorizado;
                documento.DocAutorizado = true;
                documento.FechaAutorizacion = autorizacion.FechaAutorizacion;
                documento.MensajeErrorDocAutorizado = null;
                await context.SaveChangesAsync();
                respuesta.Add(true, autorizacion.Estado);
                return respuesta;
            }
            documento.DocAutorizado = false;
            // Uses the mensaje text the serializer read, else NO AUTORIZADO.
            documento.MensajeErrorDocAutorizado = autorizacion?.Mensajes?.Mensaje?.mensaje ?? "NO AUTORIZADO";
            await context.SaveChangesAsync();
            respuesta.Add(false, documento.MensajeErrorDocAutorizado);
            return respuesta;
        }

        public RespuestaRecepcionSri RecepcionComprobantePrueba(string rutaFirmado)
        {
            // Reads the whole signed file and sends it base64-encoded, byte for byte as signed.
            return RecepcionComprobante(Convert.ToBase64String(File.ReadAllBytes(rutaFirmado)));
        }

        public RespuestaRecepcionSri RecepcionComprobante(string xmlBase64)
        {
            var respuesta = EnviarSoap(ConfigurationManager.AppSettings["UrlRecepcionSri"], new CSoapXML().RecepcionComprobanteSoap(xmlBase64));
            // Matched without a namespace, so the element must be unqualified in the reply; First
            // throws InvalidOperationException when it is absent.
            var recepcion = respuesta.Descendants("RespuestaRecepcionComprobante").First();
            // Only leaf mensaje elements are taken, each followed by its sibling
            // informacionAdicional, where a missing one adds nothing. Parts join with "; " and
            // only outer spaces are trimmed, so "A " and "B x" become "A ; B x".
            var mensajes = recepcion.Descendants("mensaje").Where(m => !m.HasElements)
                .Select(m => m.Value + " " + (string)m.Parent.Element("informacionAdicional"));
            return new RespuestaRecepcionSri
            {
                Estado = (string)recepcion.Element("estado"),
                Mensaje = string.Join("; ", mensajes).Trim()
            };
        }

        public CRespuestaAutorizacion AutorizacionComprobantePrueba(string claveAcceso)
        {
            var respuesta = EnviarSoap(ConfigurationManager.AppSettings["UrlAutorizacionSri"], new CSoapXML().AutorizacionComprobanteSoap(claveAcceso));
            // Deserialized straight from this element, whose name must match the XmlRoot of
            // CRespuestaAutorizacion.
            var autorizacion = respuesta.Descendants("RespuestaAutorizacionComprobante").First();
            using (var lector = autorizacion.CreateReader())
                return (CRespuestaAutorizacion)new XmlSerializer(typeof(CRespuestaAutorizacion)).Deserialize(lector);
        }

        // Comprobante autorizado: el comprobante firmado dentro del elemento "autorizacion", como lo entrega el SRI.
        public void xmlAutorizado(string pathCData, string pathOut, string estadoAutorizado, string numeroAutorizado, string fechaAutorizado)
        {
            // The signed text goes in as CDATA, not parsed and re-serialized, so it stays exactly
            // as signed, its XML declaration included.
            var autorizacion = new XElement("autorizacion",
                new XElement("estado", estadoAutorizado),
                new XElement("numeroAutorizacion", numeroAutorizado),
                new XElement("fechaAutorizacion", fechaAutorizado),
                new XElement("comprobante", new XCData(File.ReadAllText(pathCData))));
            string ruta = RutaArchivo(pathOut);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            new XDocument(new XDeclaration("1.0", "UTF-8", null), autorizacion).Save(ruta);
        }

        // Windows lee un separador doble como uno solo: el archivo queda donde Windows (y quien lo lea) lo buscaría.
        public static string RutaArchivo(string ruta)
        {
            // Any run of two or more backslashes becomes one, so C:\dir\\\file.xml becomes
            // C:\dir\file.xml.
            return Regex.Replace(ruta, @"\\{2,}", @"\");
        }

        private static string Numero(decimal valor)
        {
            // Two places with a dot whatever the server culture, with no thousands separator and
            // midpoints rounded away from zero: 1234.5 gives 1234.50, 2.345 gives 2.35. Quantities
            // and prices are cut to two places as well.
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static XDocument EnviarSoap(string url, string sobre)
        {
            // Blocking POST with the default timeout; a non-success status, such as a SOAP fault,
            // makes GetResponse throw WebException instead of returning the body.
            var peticion = (HttpWebRequest)WebRequest.Create(url);
            peticion.ContentType = "text/xml;charset=\"utf-8\"";
            peticion.Accept = "text/xml";
            peticion.Method = "POST";
            byte[] contenido = Encoding.UTF8.GetBytes(sobre);
            using (Stream stream = peticion.GetRequestStream())
                stream.Write(contenido, 0, contenido.Length);
            using (var respuesta = (HttpWebResponse)peticion.GetResponse())
            using (var lector = new StreamReader(respuesta.GetResponseStream()))
                return XDocument.Parse(lector.ReadToEnd());
        }
    }
}
