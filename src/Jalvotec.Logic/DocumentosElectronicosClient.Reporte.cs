/*
 * Builds the printable data for one electronic document from its stored header, detail rows,
 * issuing company and configuration tables, filling a ReporteDocumentoElectronico that the caller
 * receives through an out parameter. The single method first loads the header, its details and the
 * buyer, then branches on whether the header is a loaded billing order to choose the company and
 * buyer source. Detail rows are formatted with a precision taken from the company, and the header
 * totals become currency strings. Tax rate, regime and up to five additional information fields
 * come from further lookups keyed by the header's date and company.
 */
using AgricolaData.Entities;
using AgricolaData.Enum;
using Jalvotec.Models;
using System;
using System.Data.Entity;
using System.Linq;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Fills a new report on each call; all strings are pre-formatted for display, so consumers
        /// print them as given and do not reformat numbers.
        /// </summary>
        public void GetDatosReporteDocumentosElectronicos(out ReporteDocumentoElectronico reporte, long IdDocumentoCabecera, long IdUser)
        {

            reporte = new ReporteDocumentoElectronico();
            var CabeceraCamposInformacionAdicional = new CabeceraCamposInformacionAdicional();
            var Regimen = new Regimen();
            Empresa Empresa = new Empresa();
            var CamposInformacionAdicional = new CamposInformacionAdicional();
            decimal _ComprobantevSubtotalIva12;
            decimal _ComprobantevSubtotalNoIva;
            decimal _ComprobantevSubtotalExcento;
            decimal _ComprobantevSubSinImpuesto;
            decimal _ComprobantevTotal;

            // The result of this query is not assigned, so IdUser does not affect any value
            // written to the report.
            _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUser);


            // The header is dereferenced throughout without a null check, so IdDocumentoCabecera
            // must match an active header.
            var DocumentoCabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
            // Only active detail rows are kept; their order is whatever the query returns, and
            // that order becomes the row order of the report.
            var DetProDocumentoItems = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera).ToList();
            var Persona = _context.Personas.FirstOrDefault(c => c.IdPersona == DocumentoCabecera.IdPersona);



            // This type row supplies the IdTipoDocumento used to find the company's
            // additional-field configuration in both branches below.
            var TipoDocumentoFactura = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Codigo == "01");




            // A null flag compares unequal to true, so headers without the flag take the else
            // branch and are treated as ordinary sales to a Persona.
            if (DocumentoCabecera.EsOrdenFacturacionCargada == true)
            {
                // For loaded billing orders the issuing company is IdEmpresaReceptora, while the
                // buyer name, address and RUC come from the header's own Empresa navigation.
                Empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.IdEmpresaReceptora);
                reporte.Par_DireccionComprador = DocumentoCabecera.Empresa.Direccion;
                reporte.Par_RazonSocialComprador = DocumentoCabecera.Empresa.RazonSocial;
                reporte.Par_IdentificacionComprador = DocumentoCabecera.Empresa.Ruc;
                CamposInformacionAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == DocumentoCabecera.IdEmpresaReceptora && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);
            }
            else
            {
                // For ordinary documents the issuer is IdEmpresa and the buyer is the Persona
                // loaded above.
                Empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.IdEmpresa);
                reporte.Par_DireccionComprador = DocumentoCabecera.Persona.Direccion;
                reporte.Par_RazonSocialComprador = Persona.RazonSocial;
                reporte.Par_IdentificacionComprador = Persona.Ruc;
                CamposInformacionAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == DocumentoCabecera.IdEmpresa && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);
            }



            Regimen = _context.Regimens.FirstOrDefault(c => c.Activo && c.IdRegimen == Empresa.IdRegimen);


            reporte.ClaveAccesoXML = DocumentoCabecera.ClaveAccesoXML;

            // Each detail row produces exactly one report row, so an empty detail list yields an
            // empty DetalleDocumentoElectronico.
            foreach (var item in DetProDocumentoItems)
            {
                var rep = new ReporteDocumentoElectronicoDetalle();

                // Loaded billing orders have no product behind the row, so every row gets the
                // fixed codes "001" and repeats the header description.
                if (DocumentoCabecera.EsOrdenFacturacionCargada == true)
                {
                    rep.CodPrincipal = "001";
                    rep.CodAuxiliar = "001";

                    rep.Descripcion = DocumentoCabecera.Descripcion;



                }
                else
                {
                    rep.CodPrincipal = item.Producto.Codigo;
                    rep.CodAuxiliar = item.Producto.CodigoAuxiliar;

                    // A missing product name becomes a single space rather than null.
                    if (item.Producto.Nombre != null) { rep.Descripcion = item.Producto.Nombre; } else { rep.Descripcion = " "; }

                }

                // Two or fewer decimals, or none configured, give plain two-decimal numbers
                // without a currency prefix; for example Precio 1.5 gives "1.50". With
                // NumDecimales 3 the same price becomes "$ 1.500", so the prefix appears only in
                // the higher-precision branch.
                if (Empresa.NumDecimales == null || Empresa.NumDecimales <= 2)
                {
                    rep.Cantidad = item.Cantidad.ToString("N2");
                    rep.PrecioUnitario = item.Precio.ToString("N2");
                    rep.Descuento = item.ValorDescuento == null ? ((0).ToString("N2")) : item.ValorDescuento.Value.ToString("N2");
                    rep.PorcentajeDescuento = item.Descuento.ToString("N2");
                    // Both per-row IVA columns are always zero in this method; tax appears only in
                    // the header totals.
                    rep.ValorIva0 = ((0).ToString("N2"));
                    rep.ValorIva12 = ((0).ToString("N2"));
                    rep.Total = item.Total.ToString("N2");


                }
                else
                {
                    rep.Cantidad = "$ " + item.Cantidad.ToString("N" + Empresa.NumDecimales);
                    rep.PrecioUnitario = "$ " + item.Precio.ToString("N" + Empresa.NumDecimales);
                    rep.Descuento = item.ValorDescuento == null ? ((0).ToString("D" + Empresa.NumDecimales)) : "$ " + item.ValorDescuento.Value.ToString("N" + Empresa.NumDecimales);
                    rep.PorcentajeDescuento = "$ " + item.Descuento.ToString("N" + Empresa.NumDecimales);
                    rep.ValorIva0 = "$ " + ((0).ToString("N" + Empresa.NumDecimales));
                    rep.ValorIva12 = "$ " + ((0).ToString("N" + Empresa.NumDecimales));
                    rep.Total = "$ " + item.Total.ToString("N" + Empresa.NumDecimales);
                }


                reporte.DetalleDocumentoElectronico.Add(rep);
            }


            // Picks a tax row whose active range covers the emission date, comparing dates only
            // and with both ends inclusive; TruncateTime is translated to SQL, so the comparison
            // runs in the database. No ordering is applied, so overlapping ranges return whichever
            // row comes first.
            var impuesto = _context.ImpuestoByDates.FirstOrDefault(x =>
                x.Activo == true &&
                System.Data.Entity.DbFunctions.TruncateTime(x.FechaInicio) <=
                System.Data.Entity.DbFunctions.TruncateTime(DocumentoCabecera.FechaEmision) &&
                System.Data.Entity.DbFunctions.TruncateTime(DocumentoCabecera.FechaEmision) <=
                System.Data.Entity.DbFunctions.TruncateTime(x.FechaFin));

            var IVA = impuesto != null ? impuesto.Impuesto.Tarifa : null;


            // Without a matching tax row or rate, the percentage falls back to the literal "12";
            // otherwise N0 rounds, so a rate of 15 gives "15".
            reporte.Par_PorcentajeIVA = IVA == null ? "12" : IVA.Value.ToString("N0");
            reporte.Par_EmpresaRuc = Empresa.Ruc.ToString();
            reporte.Par_Secuencial = DocumentoCabecera.Secuencial.ToString();
            reporte.Par_NumAutorizacion = DocumentoCabecera.ClaveAccesoXML;
            reporte.Par_EmpresaRazonSocial = Empresa.RazonSocial;
            reporte.Par_EmpresaNombreComercial = Empresa.NombreComercial != null ? Empresa.NombreComercial : "";
            reporte.Par_EmpresaDireccion = Empresa.Direccion != null ? Empresa.Direccion : "";
            // The establishment navigation must be loaded and non-null; only its address is
            // null-checked.
            reporte.Par_EmpresaEstablecimiento = DocumentoCabecera.Establecimiento.Direccion != null ? DocumentoCabecera.Establecimiento.Direccion : "";

            reporte.Par_FechaEmision = DocumentoCabecera.FechaEmision.ToString("dd/MM/yyyy");

            reporte.Par_NumGuia = "";
            reporte.Par_Correo = DocumentoCabecera.Persona.Correo != null ? DocumentoCabecera.Persona.Correo : "";
            // Null-conditional access turns a missing payment method into an empty string instead
            // of throwing.
            reporte.Par_FormaPago = DocumentoCabecera?.FormaPago?.Nombre ?? "";

            reporte.ImpresionPos = false;

            if (Empresa.ImpresionPos == true)
            {
                reporte.ImpresionPos = true;
            }

            if (Empresa.RutaImagen != null && Empresa.RutaImagen != "")
            {
                reporte.Par_ImagenEmpresa = "file:///" + Empresa.RutaImagen.Replace("\\", "/");
            }


            // A null ObligadoLlevarContabilidad leaves the default "NO", the same as false.
            reporte.Par_EmpresaObligado = "NO";
            if (Empresa.ObligadoLlevarContabilidad != null)
            {
                if (Empresa.ObligadoLlevarContabilidad == true)
                {
                    reporte.Par_EmpresaObligado = "SI";
                }
            }

            // When this subtotal is null, Subtotal12 is not assigned at all, unlike the other
            // subtotals, which default to "$0.00". C2 uses the current culture's currency symbol
            // and separators.
            if (DocumentoCabecera.ComprobantevSubtotal12 != null)
            {
                _ComprobantevSubtotalIva12 = DocumentoCabecera.ComprobantevSubtotal12 != null ? DocumentoCabecera.ComprobantevSubtotal12.GetValueOrDefault() : 0;
                reporte.Subtotal12 = _ComprobantevSubtotalIva12.ToString("C2");
            }





            // Zero or negative values keep the "$0.00" default; only a positive subtotal is
            // formatted.
            reporte.Par_Subtotal0 = "$0.00";
            if (DocumentoCabecera.ComprobantevSubtotal0 > 0)
            {
                reporte.Par_Subtotal0 = DocumentoCabecera.ComprobantevSubtotal0.ToString("C2");
            }

            reporte.Par_Subtotal5 = "$0.00";
            // A null nullable compares false against 0, so the > 0 test alone already excludes
            // null before .Value is read.
            if (DocumentoCabecera.ComprobantevSubtotal5 > 0 && DocumentoCabecera.ComprobantevSubtotal5 != null)
            {
                reporte.Par_Subtotal5 = DocumentoCabecera.ComprobantevSubtotal5.Value.ToString("C2");
            }

            reporte.Par_Subtotal8 = "$0.00";
            // The condition tests the IVA 8 total, but the printed value is the IVA 8 subtotal, so
            // a subtotal is shown only when its IVA amount is positive.
            if (DocumentoCabecera.ComprobantevIvatotalIva8 > 0 && DocumentoCabecera.ComprobantevIvatotalIva8 != null)
            {
                reporte.Par_Subtotal8 = DocumentoCabecera.ComprobantevSubtotalIva8.Value.ToString("C2");
            }

            reporte.Par_SubTotalNoObjeto = "$0.00";
            if (DocumentoCabecera.ComprobantevSubtotalNoIva != null)
            {
                _ComprobantevSubtotalNoIva = DocumentoCabecera.ComprobantevSubtotalNoIva != null ? DocumentoCabecera.ComprobantevSubtotalNoIva.GetValueOrDefault() : 0;
                reporte.Par_SubTotalNoObjeto = _ComprobantevSubtotalNoIva.ToString("C2");
            }

            reporte.Par_SubtotalExentoIva = "$0.00";
            if (DocumentoCabecera.ComprobantevSubtotalExcento != null)
            {
                _ComprobantevSubtotalExcento = DocumentoCabecera.ComprobantevSubtotalExcento != null ? DocumentoCabecera.ComprobantevSubtotalExcento.GetValueOrDefault() : 0;
                reporte.Par_SubtotalExentoIva = _ComprobantevSubtotalExcento.ToString("C2");
            }

            reporte.Par_SubtotalSinImpuesto = "$0.00";
            if (DocumentoCabecera.ComprobantevSubSinImpuesto != null)
            {
                _ComprobantevSubSinImpuesto = DocumentoCabecera.ComprobantevSubSinImpuesto != null ? DocumentoCabecera.ComprobantevSubSinImpuesto.GetValueOrDefault() : 0;
                reporte.Par_SubtotalSinImpuesto = _ComprobantevSubSinImpuesto.ToString("C2");
            }

            // Only a positive total discount replaces the "$0.00" default.
            reporte.Par_Descuento = "$0.00";
            if (DocumentoCabecera.ComprobantevDescuentoTotal > 0)
            {
                reporte.Par_Descuento = DocumentoCabecera.ComprobantevDescuentoTotal.ToString("C2");
            }

            // Null, empty or "0" all mean the company is not a withholding agent; any other value
            // is printed as the resolution number itself.
            if (Empresa.NumeroResolucion == null || Empresa.NumeroResolucion == "" || Empresa.NumeroResolucion == "0")
            {
                reporte.Par_AgenteRetencion = "NO";
            }
            else
            {
                reporte.Par_AgenteRetencion = Empresa.NumeroResolucion;
            }

            reporte.Par_ContribuyenteEspecial = "NO";
            if (Empresa.EsContribuyenteEspecial == true)
            {
                reporte.Par_ContribuyenteEspecial = "SI";
            }

            // The IVA defaults are "0" without a currency symbol, while positive amounts get C2,
            // so the two cases print differently.
            reporte.Par_Iva12 = "0";
            if (DocumentoCabecera.ComprobantevIvatotal > 0)
            {
                reporte.Par_Iva12 = DocumentoCabecera.ComprobantevIvatotal.ToString("C2");
            }

            reporte.Par_Iva5 = "0";
            if (DocumentoCabecera.ComprobantevIvatotalIva5 != null && DocumentoCabecera.ComprobantevIvatotalIva5 > 0)
            {
                reporte.Par_Iva5 = DocumentoCabecera.ComprobantevIvatotalIva5.Value.ToString("C2");
            }

            reporte.Par_Iva8 = "0";
            if (DocumentoCabecera.ComprobantevIvatotalIva8 != null && DocumentoCabecera.ComprobantevIvatotalIva8 > 0)
            {
                reporte.Par_Iva8 = DocumentoCabecera.ComprobantevIvatotalIva8.Value.ToString("C2");
            }

            // When the total is zero or less, Par_Total is left unassigned.
            if (DocumentoCabecera.ComprobantevTotal > 0)
            {
                _ComprobantevTotal = DocumentoCabecera.ComprobantevTotal;
                reporte.Par_Total = _ComprobantevTotal.ToString("C2");
            }
            // An empty description skips the assignment; a null description passes the test and
            // becomes "".
            if (DocumentoCabecera.Descripcion != "")
            {
                reporte.Par_Notas = DocumentoCabecera.Descripcion != null ? DocumentoCabecera.Descripcion : "";
            }

            // The regime text relies on the Regimen lookup above finding an active row whenever
            // IdRegimen is set.
            if (Empresa.IdRegimen != null)
            {

                reporte.Par_Regimen = Regimen.Descripcion.ToUpper();
            }
            else
            {
                reporte.Par_Regimen = "";
            }



            // The RIMPE description is appended after a space; with no regime the result starts
            // with a space, e.g. " EMPRENDEDOR" for a description "Emprendedor".
            if (Empresa.IdTipoContribuyenteRimpe != null)
            {
                var TipoContribuyenteRimpe = _context.TipoContribuyenteRimpes.FirstOrDefault(c => c.Activo && c.IdTipoContribuyenteRimpe == Empresa.IdTipoContribuyenteRimpe);
                reporte.Par_Regimen = reporte.Par_Regimen + " " + TipoContribuyenteRimpe.Descripcion.ToUpper();
            }
            // All five additional-field slots start empty, so slots without configuration print
            // blank rather than null.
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
            // The authorization timestamp falls back to the emission date, which then usually
            // shows 00:00:00 as its time.
            var fechaHoraAutorizacion = DocumentoCabecera.FechaAutorizacion.HasValue ? DocumentoCabecera.FechaAutorizacion.Value : DocumentoCabecera.FechaEmision;
            reporte.Par_FechaHora = fechaHoraAutorizacion.ToString("dd/MM/yyyy HH:mm:ss");

            // Names come from the company configuration and contents from the per-document row, so
            // both must exist before any slot is filled.
            if (CamposInformacionAdicional != null)
            {
                // This filter uses the Factura enum value, not the type id looked up earlier, to
                // match the per-document values.
                CabeceraCamposInformacionAdicional = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == (long)ETipoDocumento.Factura
                && c.IdCabecera == DocumentoCabecera.IdDocumentoCabecera);

                if (CabeceraCamposInformacionAdicional != null)
                {
                    // A slot is filled only when its configured name is non-empty; its content is
                    // copied as stored and may be null.
                    if (CamposInformacionAdicional.NombreInformacionAdicional_1 != null && CamposInformacionAdicional.NombreInformacionAdicional_1 != "")
                    {
                        reporte.Par_NombreInfo1 = CamposInformacionAdicional.NombreInformacionAdicional_1;
                        reporte.Par_ContenidoInfo1 = CabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_1;
                    }

                    if (CamposInformacionAdicional.NombreInformacionAdicional_2 != null && CamposInformacionAdicional.NombreInformacionAdicional_2 != "")
                    {
                        reporte.Par_NombreInfo2 = CamposInformacionAdicional.NombreInformacionAdicional_2;
                        reporte.Par_ContenidoInfo2 = CabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_2;
                    }

                    if (CamposInformacionAdicional.NombreInformacionAdicional_3 != null && CamposInformacionAdicional.NombreInformacionAdicional_3 != "")
                    {
                        reporte.Par_NombreInfo3 = CamposInformacionAdicional.NombreInformacionAdicional_3;
                        reporte.Par_ContenidoInfo3 = CabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_3;
                    }

                    if (CamposInformacionAdicional.NombreInformacionAdicional_4 != null && CamposInformacionAdicional.NombreInformacionAdicional_4 != "")
                    {
                        reporte.Par_NombreInfo4 = CamposInformacionAdicional.NombreInformacionAdicional_4;
                        reporte.Par_ContenidoInfo4 = CabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_4;
                    }

                    if (CamposInformacionAdicional.NombreInformacionAdicional_5 != null && CamposInformacionAdicional.NombreInformacionAdicional_5 != "")
                    {
                        reporte.Par_NombreInfo5 = CamposInformacionAdicional.NombreInformacionAdicional_5;
                        reporte.Par_ContenidoInfo5 = CabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_5;
                    }
                }
            }
        }
    }
}
