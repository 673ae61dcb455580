// Stand-in for the SRI's electronic-receipt web services (RecepcionComprobantesOffline: validarComprobante, and
// AutorizacionComprobantesOffline: autorizacionComprobante), a government server that no run here may call.
// It listens on http://127.0.0.1:<port>/, answers the same SOAP messages, parses each comprobante, verifies its XML
// signature, keeps what it received, and answers RECIBIDA/DEVUELTA and AUTORIZADO/NO AUTORIZADO from those checks.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SriWebServices
{
    public class ComprobanteRecibido
    {
        public string ClaveAcceso { get; set; }
        public string Xml { get; set; }
    }

    public static class ServicioSri
    {
        private static HttpListener escucha;
        public static readonly ConcurrentDictionary<string, ComprobanteRecibido> Recibidos = new ConcurrentDictionary<string, ComprobanteRecibido>();

        public static void Iniciar(int puerto)
        {
            lock (Recibidos)
            {
                if (escucha != null)
                    return;
                escucha = new HttpListener();
                escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                escucha.Start();
                escucha.BeginGetContext(Atender, null);
            }
        }

        private static void Atender(IAsyncResult resultado)
        {
            var contexto = escucha.EndGetContext(resultado);
            escucha.BeginGetContext(Atender, null);
            string respuesta;
            try
            {
                XDocument peticion;
                using (var lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    peticion = XDocument.Parse(lector.ReadToEnd());
                var recepcion = peticion.Descendants().FirstOrDefault(e => e.Name.LocalName == "validarComprobante");
                var autorizacion = peticion.Descendants().FirstOrDefault(e => e.Name.LocalName == "autorizacionComprobante");
                if (recepcion != null)
                    respuesta = Sobre("ns2:validarComprobanteResponse", "http://ec.gob.sri.ws.recepcion", Recepcion(recepcion.Elements().First(e => e.Name.LocalName == "xml").Value));
                else
                    respuesta = Sobre("ns2:autorizacionComprobanteResponse", "http://ec.gob.sri.ws.autorizacion", Autorizacion(autorizacion.Elements().First(e => e.Name.LocalName == "claveAccesoComprobante").Value.Trim()));
                contexto.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                respuesta = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Client</faultcode><faultstring>"
                    + Escapar(ex.Message) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
                contexto.Response.StatusCode = 500;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(respuesta);
            contexto.Response.ContentType = "text/xml;charset=UTF-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private static string Recepcion(string xmlBase64)
        {
            string xml = Encoding.UTF8.GetString(Convert.FromBase64String(xmlBase64));
            var documento = new XmlDocument { PreserveWhitespace = true };
            try
            {
                documento.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                return Devuelta("", "35", "ARCHIVO NO CUMPLE ESTRUCTURA XML", ex.Message);
            }
            string clave = documento.SelectSingleNode("/*/infoTributaria/claveAcceso")?.InnerText ?? "";
            if (clave.Length != 49)
                return Devuelta(clave, "35", "ARCHIVO NO CUMPLE ESTRUCTURA XML", "La clave de acceso debe tener 49 dígitos");
            if (!FirmaValida(documento))
                return Devuelta(clave, "39", "FIRMA INVALIDA", "La firma del comprobante no es válida");
            if (!Recibidos.TryAdd(clave, new ComprobanteRecibido { ClaveAcceso = clave, Xml = xml }))
                return Devuelta(clave, "43", "CLAVE ACCESO REGISTRADA", "El comprobante ya fue recibido");
            return "<RespuestaRecepcionComprobante><estado>RECIBIDA</estado><comprobantes/></RespuestaRecepcionComprobante>";
        }

        // La firma debe verificar con el certificado que lleva y cubrir el comprobante ("#comprobante").
        private static bool FirmaValida(XmlDocument documento)
        {
            var nodo = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (nodo == null)
                return false;
            try
            {
                var firma = new SignedXml(documento);
                firma.LoadXml(nodo);
                return firma.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == "#comprobante") && firma.CheckSignature();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Autorizacion(string clave)
        {
            ComprobanteRecibido recibido;
            if (!Recibidos.TryGetValue(clave, out recibido))
                return "<RespuestaAutorizacionComprobante><claveAccesoConsultada>" + clave + "</claveAccesoConsultada><numeroComprobantes>0</numeroComprobantes><autorizaciones/></RespuestaAutorizacionComprobante>";

            var comprobante = XDocument.Parse(recibido.Xml).Root;
            string error = null;
            if (DigitoVerificador(clave.Substring(0, 48)) != clave[48] - '0')
                error = "<identificador>43</identificador><mensaje>CLAVE DE ACCESO INVALIDA</mensaje><informacionAdicional>El dígito verificador no corresponde</informacionAdicional>";
            else if (!TotalesCuadran(comprobante))
                error = "<identificador>52</identificador><mensaje>ERROR EN DIFERENCIAS</mensaje><informacionAdicional>El importe total no es la suma de la base y los impuestos</informacionAdicional>";
            string ambiente = (string)comprobante.Element("infoTributaria")?.Element("ambiente") == "2" ? "PRODUCCIÓN" : "PRUEBAS";
            return "<RespuestaAutorizacionComprobante><claveAccesoConsultada>" + clave + "</claveAccesoConsultada><numeroComprobantes>1</numeroComprobantes><autorizaciones><autorizacion>"
                + "<estado>" + (error == null ? "AUTORIZADO" : "NO AUTORIZADO") + "</estado>"
                + (error == null ? "<numeroAutorizacion>" + clave + "</numeroAutorizacion>" : "")
                + "<fechaAutorizacion>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</fechaAutorizacion><ambiente>" + ambiente + "</ambiente>"
                + "<comprobante><![CDATA[" + recibido.Xml + "]]></comprobante>"
                + (error == null ? "<mensajes/>" : "<mensajes><mensaje>" + error + "<tipo>ERROR</tipo></mensaje></mensajes>")
                + "</autorizacion></autorizaciones></RespuestaAutorizacionComprobante>";
        }

        private static int DigitoVerificador(string cadena)
        {
            int suma = 0, factor = 2;
            for (int i = cadena.Length - 1; i >= 0; i--)
            {
                suma += (cadena[i] - '0') * factor;
                factor = factor == 7 ? 2 : factor + 1;
            }
            int digito = 11 - suma % 11;
            return digito == 11 ? 0 : digito == 10 ? 1 : digito;
        }

        private static bool TotalesCuadran(XElement comprobante)
        {
            var info = comprobante.Element("infoFactura");
            if (info == null)
                return true;
            decimal impuestos = info.Element("totalConImpuestos").Elements("totalImpuesto").Sum(t => Valor(t.Element("valor")));
            decimal esperado = Valor(info.Element("totalSinImpuestos")) + impuestos + Valor(info.Element("propina"));
            return Math.Abs(esperado - Valor(info.Element("importeTotal"))) <= 0.01m;
        }

        private static decimal Valor(XElement elemento)
        {
            return elemento == null ? 0 : decimal.Parse(elemento.Value, CultureInfo.InvariantCulture);
        }

        private static string Devuelta(string clave, string identificador, string mensaje, string informacion)
        {
            return "<RespuestaRecepcionComprobante><estado>DEVUELTA</estado><comprobantes><comprobante><claveAcceso>" + clave + "</claveAcceso><mensajes><mensaje>"
                + "<identificador>" + identificador + "</identificador><mensaje>" + mensaje + "</mensaje><informacionAdicional>" + Escapar(informacion)
                + "</informacionAdicional><tipo>ERROR</tipo></mensaje></mensajes></comprobante></comprobantes></RespuestaRecepcionComprobante>";
        }

        private static string Sobre(string operacion, string ns, string cuerpo)
        {
            return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + operacion + " xmlns:ns2=\"" + ns + "\">" + cuerpo
                + "</" + operacion + "></soap:Body></soap:Envelope>";
        }

        private static string Escapar(string texto)
        {
            return System.Security.SecurityElement.Escape(texto);
        }
    }
}
