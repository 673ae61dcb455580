/*
 * Builds the printed PDF of an authorized invoice from the authorization XML. GenerarRideFactura
 * loads the authorization and parses the invoice XML embedded as text in its comprobante element.
 * It then draws the header, buyer, line items, tax totals and extra fields from top to bottom,
 * while a running y coordinate is passed by ref through Linea, Fila and Total. Espacio is called
 * before the variable-length blocks and swaps in a new page and graphics object when the next
 * block would cross the bottom margin, so callers must use the XGraphics it returns. The finished
 * PDF is saved to the given path after its folder is created.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WebApiRest.Services
{
    // RIDE (Representación Impresa del Documento Electrónico) de una factura autorizada, en PDF.
    public class CGenerarRide
    {
        /// <summary>
        /// The fonts are instance fields shared by every page: titles use 11pt bold, and labels and
        /// body text use 8pt.
        /// </summary>
        private readonly XFont titulo = new XFont("DejaVu Sans", 11, XFontStyle.Bold);
        private readonly XFont negrita = new XFont("DejaVu Sans", 8, XFontStyle.Bold);
        private readonly XFont normal = new XFont("DejaVu Sans", 8, XFontStyle.Regular);

        /// <summary>
        /// Returns rutaPdf unchanged after saving. If the comprobante element is missing, or the
        /// invoice lacks infoTributaria or infoFactura, the element lookups throw
        /// NullReferenceException before any PDF is written.
        /// </summary>
        public string GenerarRideFactura(string rutaXmlAutorizado, string rutaPdf)
        {
            var autorizacion = XDocument.Load(rutaXmlAutorizado).Root;
            // The comprobante element holds the invoice as text, so its Value is parsed as a
            // second XML document.
            var factura = XDocument.Parse(autorizacion.Element("comprobante").Value).Root;
            var tributaria = factura.Element("infoTributaria");
            var info = factura.Element("infoFactura");

            using (var documento = new PdfDocument())
            {
                var pagina = documento.AddPage();
                var g = XGraphics.FromPdfPage(pagina);
                try
                {
                    // Coordinates are in points from the top-left corner; 40 serves as the left
                    // margin, the top margin and, in Espacio, the bottom margin.
                    double y = 40;
                    Linea(g, titulo, (string)tributaria.Element("razonSocial"), 40, ref y);
                    Linea(g, normal, "Dirección Matriz: " + (string)tributaria.Element("dirMatriz"), 40, ref y);
                    Linea(g, normal, "Obligado a llevar contabilidad: " + (string)info.Element("obligadoContabilidad"), 40, ref y);
                    // The header has two columns, issuer data at x=40 and the
                    // RUC/number/authorization block at x=320; y is reset to 40 so the second
                    // column starts level with the first.
                    y = 40;
                    Linea(g, titulo, "R.U.C.: " + (string)tributaria.Element("ruc"), 320, ref y);
                    // Uses .Value instead of a string cast, so a missing estab, ptoEmi or
                    // secuencial throws rather than printing blank.
                    Linea(g, titulo, "FACTURA No. " + tributaria.Element("estab").Value + "-" + tributaria.Element("ptoEmi").Value + "-" + tributaria.Element("secuencial").Value, 320, ref y);
                    Linea(g, negrita, "NÚMERO DE AUTORIZACIÓN", 320, ref y);
                    Linea(g, normal, (string)autorizacion.Element("numeroAutorizacion"), 320, ref y);
                    Linea(g, normal, "FECHA Y HORA DE AUTORIZACIÓN: " + (string)autorizacion.Element("fechaAutorizacion"), 320, ref y);
                    // Only ambiente "2" prints PRODUCCIÓN; any other value, including a missing
                    // one, prints PRUEBAS, and the emission type is printed as NORMAL without
                    // reading the XML.
                    Linea(g, normal, "AMBIENTE: " + ((string)tributaria.Element("ambiente") == "2" ? "PRODUCCIÓN" : "PRUEBAS") + "   EMISIÓN: NORMAL", 320, ref y);
                    Linea(g, negrita, "CLAVE DE ACCESO", 320, ref y);
                    Linea(g, normal, (string)tributaria.Element("claveAcceso"), 320, ref y);

                    // Each y += 10 adds a gap between sections on top of the 13-point line
                    // advance.
                    y += 10;
                    Linea(g, normal, "Razón Social / Nombres y Apellidos: " + (string)info.Element("razonSocialComprador"), 40, ref y);
                    Linea(g, normal, "Identificación: " + (string)info.Element("identificacionComprador") + "    Fecha Emisión: " + (string)info.Element("fechaEmision"), 40, ref y);
                    Linea(g, normal, "Dirección: " + (string)info.Element("direccionComprador"), 40, ref y);

                    y += 10;
                    Fila(g, negrita, ref y, "Cód. Principal", "Cant.", "Descripción", "Precio Unitario", "Descuento", "Precio Total");
                    // The detalles element must exist or this throws; before each detail row,
                    // Espacio reserves 13 points, one row height.
                    foreach (var detalle in factura.Element("detalles").Elements("detalle"))
                    {
                        // g must be reassigned, because Espacio disposes the old graphics object
                        // when it starts a page.
                        g = Espacio(documento, g, ref y, 13);
                        Fila(g, normal, ref y, (string)detalle.Element("codigoPrincipal"), (string)detalle.Element("cantidad"), (string)detalle.Element("descripcion"),
                            (string)detalle.Element("precioUnitario"), (string)detalle.Element("descuento"), (string)detalle.Element("precioTotalSinImpuesto"));
                    }

                    y += 10;
                    // Reserves the whole totals block at once so it is not split across pages: 2
                    // lines per tax entry plus the 3 fixed totals, 13 points each. With two tax
                    // entries that is 13 * (3 + 4) = 91 points.
                    g = Espacio(documento, g, ref y, 13 * (3 + 2 * info.Element("totalConImpuestos").Elements("totalImpuesto").Count()));
                    foreach (var impuesto in info.Element("totalConImpuestos").Elements("totalImpuesto"))
                    {
                        // Each tax entry prints its base and its tax amount, labelled with
                        // codigoPorcentaje exactly as it appears in the XML.
                        string codigo = (string)impuesto.Element("codigoPorcentaje");
                        Total(g, "SUBTOTAL (código " + codigo + ")", (string)impuesto.Element("baseImponible"), ref y);
                        Total(g, "IVA (código " + codigo + ")", (string)impuesto.Element("valor"), ref y);
                    }
                    Total(g, "SUBTOTAL SIN IMPUESTOS", (string)info.Element("totalSinImpuestos"), ref y);
                    Total(g, "TOTAL DESCUENTO", (string)info.Element("totalDescuento"), ref y);
                    Total(g, "VALOR TOTAL", (string)info.Element("importeTotal"), ref y);

                    y += 10;
                    // infoAdicional is optional: the null-conditional plus an empty sequence skips
                    // the section when it is absent.
                    foreach (var campo in factura.Element("infoAdicional")?.Elements("campoAdicional") ?? Enumerable.Empty<XElement>())
                    {
                        g = Espacio(documento, g, ref y, 13);
                        // A field without a nombre attribute prints as ": value", because the cast
                        // yields null and concatenation treats null as empty.
                        Linea(g, normal, (string)campo.Attribute("nombre") + ": " + campo.Value, 40, ref y);
                    }
                }
                finally
                {
                    // Disposes whichever page graphics object is current, including one created by
                    // Espacio, even when drawing throws.
                    g.Dispose();
                }
                // GetFullPath resolves a relative rutaPdf against the current directory, so
                // GetDirectoryName returns a folder; CreateDirectory does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rutaPdf)));
                // Saving happens after the graphics object is disposed; the document itself is
                // disposed when the using block ends.
                documento.Save(rutaPdf);
            }
            return rutaPdf;
        }

        // Lo que ya no cabe sobre el margen inferior sigue en una página nueva.
        private static XGraphics Espacio(PdfDocument documento, XGraphics g, ref double y, double alto)
        {
            // Example on a page 842 points tall: with y = 780 and alto = 13, 793 <= 802 keeps the
            // page; at y = 790, 803 > 802 starts a new page at y = 40.
            if (y + alto <= g.PageSize.Height - 40)
                return g;
            // The old graphics object is disposed here, so callers must drop their reference and
            // use the returned one.
            g.Dispose();
            y = 40;
            return XGraphics.FromPdfPage(documento.AddPage());
        }

        /// <summary>
        /// Draws one line in a 260-point-wide box at x and advances y by 13; it does no page check
        /// itself, and null text draws as empty.
        /// </summary>
        private static void Linea(XGraphics g, XFont fuente, string texto, double x, ref double y)
        {
            g.DrawString(texto ?? "", fuente, XBrushes.Black, new XRect(x, y, 260, 12), XStringFormats.TopLeft);
            y += 13;
        }

        private void Fila(XGraphics g, XFont fuente, ref double y, params string[] columnas)
        {
            // Left edges for up to six cells. The third cell (description) gets a 225-point box
            // and the others 65; passing more than six values indexes past this array and throws.
            double[] x = { 40, 110, 150, 380, 450, 510 };
            for (int i = 0; i < columnas.Length; i++)
                g.DrawString(columnas[i] ?? "", fuente, XBrushes.Black, new XRect(x[i], y, (i == 2 ? 225 : 65), 12), XStringFormats.TopLeft);
            // Each row advances y by 13 points whatever the length of its text.
            y += 13;
        }

        private void Total(XGraphics g, string nombre, string valor, ref double y)
        {
            // Bold label in a 170-point box at x=330 and the regular value at x=510 form a
            // right-hand totals column; a null value prints empty.
            g.DrawString(nombre, negrita, XBrushes.Black, new XRect(330, y, 170, 12), XStringFormats.TopLeft);
            g.DrawString(valor ?? "", normal, XBrushes.Black, new XRect(510, y, 60, 12), XStringFormats.TopLeft);
            y += 13;
        }
    }
}
