/*
 * Builds the printable report model for one reimbursement invoice by reading its header, detail
 * lines and voucher rows from the Entity Framework context and turning them into display strings.
 * The header's EsOrdenFacturacionCargada flag decides three things: which company is printed as
 * issuer, where the buyer data comes from, and which company's additional-information definitions
 * are used. The method then adds one report detail per detail line and one voucher row per
 * voucher. Last, it fills header parameters, totals, the regime text and up to five name/content
 * pairs. Amounts use "N" and "C2" formats, so separators and the currency symbol follow the
 * running thread's culture.
 */
using AgricolaData.Entities;
using AgricolaData.Enum;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Returns its result through the out parameter, which always starts as a new object, so
        /// any previous value held by the caller is discarded. IdDocumentoCabecera must name an
        /// active header, because the code reads that header and its navigation properties without
        /// null checks.
        /// </summary>
        public void GetDatosReporteDocumentosReembolsoElectronicos(out ReporteFacturadorDocumentoElectronico reporte, long IdDocumentoCabecera, long IdUser)
        {
            reporte = new ReporteFacturadorDocumentoElectronico();
            var cabeceraCampos = new CabeceraCamposInformacionAdicional();
            Regimen Regimen = new Regimen();
            Empresa Empresa = new Empresa();
            CamposInformacionAdicional Campo = new CamposInformacionAdicional();
            decimal valor;
            decimal total;

            valor = 0;
            total = 0;

            UsuariosxEmpresa IdEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUser);

            DocumentoFacturaReembolsoCabecera DocumentoCabecera = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoCabecera);
            // Both lists are filtered by the header id and by Activo, so inactive rows never reach
            // the report. ToList runs each query once, and the loops below then work on memory.
            List<DocumentoFacturaReembolsoDetalle> lstDetalles = _context.DocumentoFacturaReembolsoDetalles.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoCabecera).ToList();
            List<DocumentoFacturaReembolsoDetalleComprobante> lstDetallesComprobante = _context.DocumentoFacturaReembolsoDetalleComprobantes.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoCabecera).ToList();

            // The client is read by the header's IdPersona, but its name and RUC are used only in
            // the non-loaded-order branch.
            Persona Cliente = _context.Personas.FirstOrDefault(c => c.IdPersona == DocumentoCabecera.IdPersona);

            // This invoice document type row supplies the IdTipoDocumento that selects the
            // additional-information field definitions in both branches below.
            TipoDocumento TipoDocumentoFactura = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true && c.DocumentoSri == true && c.Codigo == "01");

            // For a loaded billing order, the printed issuer is IdEmpresaReceptora and the buyer
            // comes from the header's Empresa navigation. Otherwise the issuer is IdEmpresa and
            // the buyer comes from the header's Persona and the client row.
            if (DocumentoCabecera.EsOrdenFacturacionCargada == true)
            {
                Empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.IdEmpresaReceptora);

                reporte.Par_DireccionComprador = DocumentoCabecera.Empresa.Direccion;
                reporte.Par_RazonSocialComprador = DocumentoCabecera.Empresa.RazonSocial;
                reporte.Par_IdentificacionComprador = DocumentoCabecera.Empresa.Ruc;

                // The field definitions must belong to the same company chosen as issuer, so that
                // the names match the content read at the end of the method.
                Campo = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == DocumentoCabecera.IdEmpresaReceptora && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);
            }
            else
            {
                Empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.IdEmpresa);

                reporte.Par_DireccionComprador = DocumentoCabecera.Persona.Direccion;
                reporte.Par_RazonSocialComprador = Cliente.RazonSocial;
                reporte.Par_IdentificacionComprador = Cliente.Ruc;

                Campo = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == DocumentoCabecera.IdEmpresa && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);
            }

            // Can be null when the regime row is inactive. It is read later only when
            // Empresa.IdRegimen is set.
            Regimen = _context.Regimens.FirstOrDefault(c => c.Activo == true && c.IdRegimen == Empresa.IdRegimen);

            reporte.ClaveAccesoXML = DocumentoCabecera.ClaveAccesoXML;

            foreach (var item in lstDetalles)
            {
                var RepDet = new ReporteDocumentoElectronicoDetalle();

                // Lines of a loaded order carry no product, so each one gets fixed codes and the
                // header's description. Otherwise the product's codes are used, and a null product
                // name becomes a single space.
                if (DocumentoCabecera.EsOrdenFacturacionCargada == true)
                {
                    RepDet.CodPrincipal = "001";
                    RepDet.CodAuxiliar = "001";
                    RepDet.Descripcion = DocumentoCabecera.Descripcion;
                }
                else
                {
                    RepDet.CodPrincipal = item.Producto.Codigo;
                    RepDet.CodAuxiliar = item.Producto.CodigoAuxiliar;
                    RepDet.Descripcion = item.Producto.Nombre == null ? " " : item.Producto.Nombre;
                }


                // Precision follows the company's NumDecimales. Null or up to 2 gives plain "N2"
                // text with no prefix. Anything larger uses "N" plus that count and a "$ " prefix.
                // Example: with NumDecimales 4 and Precio 1.5, the price reads "$ 1.5000" under an
                // en-US culture. Both IVA columns are always filled with zero.
                if (Empresa.NumDecimales == null || Empresa.NumDecimales <= 2)
                {
                    RepDet.Cantidad = item.Cantidad.ToString("N2");
                    RepDet.PrecioUnitario = item.Precio.ToString("N2");
                    RepDet.Descuento = (item.ValorDescuento ?? 0).ToString("N2");
                    RepDet.PorcentajeDescuento = item.Descuento.ToString("N2");
                    RepDet.ValorIva0 = (0).ToString("N2");
                    RepDet.ValorIva12 = (0).ToString("N2");
                    RepDet.Total = item.Total.ToString("N2");
                }
                else
                {
                    RepDet.Cantidad = (item.Cantidad).ToString("N" + (Empresa.NumDecimales).ToString());
                    RepDet.PrecioUnitario = "$ " + (item.Precio).ToString("N" + (Empresa.NumDecimales).ToString());
                    // With NumDecimales above 2 and no discount value, the "D" format pads the
                    // integer 0, so 4 decimals yields "0000" with no "$ " prefix.
                    RepDet.Descuento = item.ValorDescuento == null ? (0).ToString("D" + (Empresa.NumDecimales).ToString()) : "$ " + (item.ValorDescuento.Value).ToString("N" + (Empresa.NumDecimales).ToString());
                    RepDet.PorcentajeDescuento = (item.Descuento).ToString("N" + (Empresa.NumDecimales).ToString());
                    RepDet.ValorIva0 = "$ " + (0).ToString("N" + (Empresa.NumDecimales).ToString());
                    RepDet.ValorIva12 = "$ " + (0).ToString("N" + (Empresa.NumDecimales).ToString());
                    RepDet.Total = "$ " + (item.Total).ToString("N" + (Empresa.NumDecimales).ToString());
                }

                reporte.DetalleDocumentoElectronico.Add(RepDet);
            }

            // Voucher rows reuse the detail-shaped properties. Cantidad holds the voucher number,
            // PrecioUnitario the taxable base with default formatting, Descuento the tax name,
            // PorcentajeDescuento the reimbursed tax total and ValorIva0 the detail text. The last
            // two columns stay blank.
            foreach (var item in lstDetallesComprobante)
            {
                var RepDet = new ReporteDocumentoElectronicoDetalleComprobantes();

                RepDet.Cantidad = item.Comprobante;
                RepDet.PrecioUnitario = (item.BaseImponible).ToString();
                RepDet.Descuento = item.Impuesto.Nombre;
                RepDet.PorcentajeDescuento = (item.TotalImpuestoReembolso).ToString("N2");
                RepDet.ValorIva0 = item.DetalleDocumento;
                RepDet.ValorIva12 = "";
                RepDet.Total = "";

                reporte.Comprobantes.Add(RepDet);
            }


            // Takes the VAT rate from the first active dated-tax row whose range includes the
            // emission date. TruncateTime compares dates only, so a time of day cannot push the
            // first or last day outside the range. The result is null when no row matches.
            var tarifaIva = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(DocumentoCabecera.FechaEmision) && DbFunctions.TruncateTime(DocumentoCabecera.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto.Tarifa;

            // "N0" rounds the rate to a whole number. Example: a rate of 15.00 prints as "15". A
            // missing rate leaves the parameter null.
            reporte.Par_PorcentajeIVA = tarifaIva == null ? null : tarifaIva.Value.ToString("N0");

            // Optional company and header texts are turned into "" rather than null, so the report
            // gets empty strings.
            reporte.Par_EmpresaRuc = Empresa.Ruc.ToString();
            reporte.Par_Secuencial = DocumentoCabecera.Secuencial.ToString();
            reporte.Par_NumAutorizacion = DocumentoCabecera.ClaveAccesoXML;
            reporte.Par_EmpresaRazonSocial = Empresa.RazonSocial;
            reporte.Par_EmpresaNombreComercial = Empresa.NombreComercial != null ? Empresa.NombreComercial : "";
            reporte.Par_EmpresaDireccion = Empresa.Direccion != null ? Empresa.Direccion : "";
            reporte.Par_EmpresaEstablecimiento = DocumentoCabecera.Establecimiento.Direccion != null ? DocumentoCabecera.Establecimiento.Direccion : "";
            reporte.Par_FechaEmision = DocumentoCabecera.FechaEmision.ToString("dd/MM/yyyy");
            reporte.Par_NumGuia = "";
            reporte.Par_Correo = DocumentoCabecera.Persona.Correo != null ? DocumentoCabecera.Persona.Correo : "";
            // A missing payment method or a missing name both print as an empty string.
            reporte.Par_FormaPago = (DocumentoCabecera?.FormaPago?.Nombre) != null ? (DocumentoCabecera?.FormaPago?.Nombre) : "";

            reporte.ImpresionPos = false;
            if (Empresa.ImpresionPos == true)
            {
                reporte.ImpresionPos = true;
            }

            if (Empresa.RutaImagen != null && Empresa.RutaImagen != "")
            {
                reporte.Par_ImagenEmpresa = "file:///" + Empresa.RutaImagen.Replace("\\", "/");
            }

            reporte.Par_EmpresaObligado = "NO";
            if (Empresa.ObligadoLlevarContabilidad == true)
            {
                reporte.Par_EmpresaObligado = "SI";
            }

            #region Totales

            // Subtotal12 is written only when the header holds a value. Otherwise it keeps the
            // model's default, unlike the other subtotals below, which start as the literal
            // "$0.00".
            if (DocumentoCabecera.ComprobantevSubtotal12 != null)
            {
                valor = (DocumentoCabecera.ComprobantevSubtotal12 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotal12);
                reporte.Subtotal12 = valor.ToString("C2");
            }
            // The "$0.00" default is a fixed literal, while real amounts use "C2" and the current
            // culture, so the symbol and separators can differ between a zero and a non-zero
            // subtotal.
            reporte.Par_Subtotal0 = ("$0.00");
            if (DocumentoCabecera.ComprobantevSubtotal0 > 0)
            {
                reporte.Par_Subtotal0 = (DocumentoCabecera.ComprobantevSubtotal0).ToString("C2");
            }
            reporte.Par_Subtotal5 = ("$0.00");
            if ((DocumentoCabecera.ComprobantevSubtotal5 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotal5) > 0)
            {
                reporte.Par_Subtotal5 = (DocumentoCabecera.ComprobantevSubtotal5 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotal5).ToString("C2");
            }
            reporte.Par_Subtotal8 = ("$0.00");
            // The 8% subtotal is printed only when the 8% VAT amount is positive. In that case the
            // value shown is ComprobantevSubtotalIva8.
            if ((DocumentoCabecera.ComprobantevIvatotalIva8 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevIvatotalIva8) > 0)
            {
                reporte.Par_Subtotal8 = (DocumentoCabecera.ComprobantevSubtotalIva8 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotalIva8).ToString("C2");
            }
            reporte.Par_SubTotalNoObjeto = ("$0.00");
            // These three subtotals are replaced when they are non-null, even when they are zero,
            // and then they print in culture currency format.
            if (DocumentoCabecera.ComprobantevSubtotalNoIva != null)
            {
                total = (DocumentoCabecera.ComprobantevSubtotalNoIva == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotalNoIva);
                reporte.Par_SubTotalNoObjeto = total.ToString("C2");
            }
            reporte.Par_SubtotalExentoIva = ("$0.00");
            if (DocumentoCabecera.ComprobantevSubtotalExcento != null)
            {
                total = (DocumentoCabecera.ComprobantevSubtotalExcento == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubtotalExcento);
                reporte.Par_SubtotalExentoIva = total.ToString("C2");
            }
            reporte.Par_SubtotalSinImpuesto = ("$0.00");
            if (DocumentoCabecera.ComprobantevSubSinImpuesto != null)
            {
                total = (DocumentoCabecera.ComprobantevSubSinImpuesto == null ? 0 : (decimal)DocumentoCabecera.ComprobantevSubSinImpuesto);
                reporte.Par_SubtotalSinImpuesto = total.ToString("C2");
            }
            reporte.Par_Descuento = ("$0.00");
            if (DocumentoCabecera.ComprobantevDescuentoTotal > 0)
            {
                reporte.Par_Descuento = (DocumentoCabecera.ComprobantevDescuentoTotal).ToString("C2");
            }

            // Datos Empresa
            if (Empresa.NumeroResolucion == null || Empresa.NumeroResolucion == "" || Empresa.NumeroResolucion == "0")
            {
                reporte.Par_AgenteRetencion = "NO";
            }
            else
            {
                reporte.Par_AgenteRetencion = (Empresa.NumeroResolucion == null ? "" : Empresa.NumeroResolucion);
            }

            reporte.Par_ContribuyenteEspecial = "NO";
            if (Empresa.EsContribuyenteEspecial == true)
            {
                reporte.Par_ContribuyenteEspecial = "SI";
            }

            // The VAT totals default to the plain text "0" rather than "$0.00". They switch to
            // "C2" only when positive.
            reporte.Par_Iva12 = ("0");
            if (DocumentoCabecera.ComprobantevIvatotal > 0)
            {
                reporte.Par_Iva12 = (DocumentoCabecera.ComprobantevIvatotal).ToString("C2");
            }
            reporte.Par_Iva5 = ("0");
            if ((DocumentoCabecera.ComprobantevIvatotalIva5 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevIvatotalIva5) > 0)
            {
                reporte.Par_Iva5 = (DocumentoCabecera.ComprobantevIvatotalIva5 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevIvatotalIva5).ToString("C2");
            }
            reporte.Par_Iva8 = ("0");
            if ((DocumentoCabecera.ComprobantevIvatotalIva8 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevIvatotalIva8) > 0)
            {
                reporte.Par_Iva8 = (DocumentoCabecera.ComprobantevIvatotalIva8 == null ? 0 : (decimal)DocumentoCabecera.ComprobantevIvatotalIva8).ToString("C2");
            }

            // The grand total is set only when positive. Otherwise Par_Total keeps whatever
            // default the model gives it.
            if (DocumentoCabecera.ComprobantevTotal > 0)
            {
                total = DocumentoCabecera.ComprobantevTotal;
                reporte.Par_Total = total.ToString("C2");
            }
            #endregion

            // Notes are set only when the description is not the empty string, and a null
            // description becomes "".
            if (DocumentoCabecera.Descripcion != "")
            {
                reporte.Par_Notas = DocumentoCabecera.Descripcion == null ? "" : DocumentoCabecera.Descripcion;
            }

            // The regime description is upper-cased. When a RIMPE type is also set, its
            // description is added after a space. A company with RIMPE but no regime therefore
            // gets a leading space, e.g. " NEGOCIO POPULAR".
            if (Empresa.IdRegimen != null)
            {
                reporte.Par_Regimen = Regimen.Descripcion.ToUpper();
            }
            else
            {
                reporte.Par_Regimen = "";
            }

            if (Empresa.IdTipoContribuyenteRimpe != null)
            {
                var tipoContribuyenteRimpe = _context.TipoContribuyenteRimpes.FirstOrDefault(c => c.Activo && c.IdTipoContribuyenteRimpe == Empresa.IdTipoContribuyenteRimpe);

                reporte.Par_Regimen = reporte.Par_Regimen + " " + tipoContribuyenteRimpe.Descripcion.ToUpper();
            }
            #region Info Adicional

            // All five pairs start empty, so slots that are not filled below print blank instead
            // of null.
            reporte.Par_NombreInfo1 = "";
            reporte.Par_ContenidoInfo1 = "";

            reporte.Par_NombreInfo2 = "";
            reporte.Par_ContenidoInfo2 = "";

            reporte.Par_NombreInfo3 = "";
            reporte.Par_ContenidoInfo3 = "";

            reporte.Par_NombreInfo4 = "";
            reporte.Par_ContenidoInfo4 = "";

            reporte.Par_NombreInfo5 = "";
            reporte.Par_ContenidoInfo5 = "";

            #endregion



            // The timestamp uses the authorization date when one exists. Otherwise it falls back
            // to the emission date, both formatted with a 24-hour time.
            reporte.Par_FechaHora = DocumentoCabecera.FechaAutorizacion.HasValue ? (DocumentoCabecera.FechaAutorizacion.Value.ToString("dd/MM/yyyy HH:mm:ss")) : (DocumentoCabecera.FechaEmision.ToString("dd/MM/yyyy HH:mm:ss"));

            // Pairs are filled only when both the company's field definitions and a content row
            // for this header exist. The content row is keyed by the Factura document type and the
            // header id. Each slot is filled only if its defined name is non-empty, and slot n
            // pairs name n from Campo with content n from the header row.
            if (Campo != null)
            {
                cabeceraCampos = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault(c => c.Activo == true && c.IdTipoDocumento == (long)ETipoDocumento.Factura && c.IdCabecera == DocumentoCabecera.IdDocumentoFacturaReembolsoCabecera);

                if (cabeceraCampos != null)
                {
                    if (Campo.NombreInformacionAdicional_1 != null && Campo.NombreInformacionAdicional_1 != "")
                    {
                        reporte.Par_NombreInfo1 = Campo.NombreInformacionAdicional_1;
                        reporte.Par_ContenidoInfo1 = cabeceraCampos.ContenidoInformacionAdicional_1;
                    }
                    if (Campo.NombreInformacionAdicional_2 != null && Campo.NombreInformacionAdicional_2 != "")
                    {
                        reporte.Par_NombreInfo2 = Campo.NombreInformacionAdicional_2;
                        reporte.Par_ContenidoInfo2 = cabeceraCampos.ContenidoInformacionAdicional_2;
                    }
                    if (Campo.NombreInformacionAdicional_3 != null && Campo.NombreInformacionAdicional_3 != "")
                    {
                        reporte.Par_NombreInfo3 = Campo.NombreInformacionAdicional_3;
                        reporte.Par_ContenidoInfo3 = cabeceraCampos.ContenidoInformacionAdicional_3;
                    }
                    if (Campo.NombreInformacionAdicional_4 != null && Campo.NombreInformacionAdicional_4 != "")
                    {
                        reporte.Par_NombreInfo4 = Campo.NombreInformacionAdicional_4;
                        reporte.Par_ContenidoInfo4 = cabeceraCampos.ContenidoInformacionAdicional_4;
                    }
                    if (Campo.NombreInformacionAdicional_5 != null && Campo.NombreInformacionAdicional_5 != "")
                    {
                        reporte.Par_NombreInfo5 = Campo.NombreInformacionAdicional_5;
                        reporte.Par_ContenidoInfo5 = cabeceraCampos.ContenidoInformacionAdicional_5;
                    }
                }
            }
        }
    }
}
