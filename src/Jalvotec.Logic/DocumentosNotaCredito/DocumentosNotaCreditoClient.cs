/*
 * Builds, edits, lists, cancels and marks as collected the credit notes of the signed-in user's
 * company, all through one Entity Framework context owned by each instance. A new note starts from
 * a related invoice or purchase settlement loaded by GetDatosDocumentoRelacionado.
 * CrearNotaCredito then copies that invoice's lines, takes the next number from the sequence table
 * and recomputes the tax subtotals from the saved lines. EditarDocumento later syncs the lines
 * sent back and recomputes the same subtotals. CalcularSubtotalProducto prices one line and picks
 * its tax bucket, and CalcularTotalesItems adds those results up. The listings attach detail lines
 * and derive error entries from the status flags, which GetConteoDocumentos then counts.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity;
using static AgricolaData.Helpers.ConstantHelpers.DATATABLES;
using AgricolaData.Helpers.ConstantHelpers;
using AgricolaData.Entities;
using Microsoft.AspNet.Identity;
using static AgricolaData.Helpers.ConstantHelpers.SRI;
using Jalvotec.Logic.General;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using Base.Infraestructure.Data;
using AgricolaData.Enum;
using Jalvotec.Models.NotaCredito;

namespace Jalvotec.Logic.DocumentosNotaCredito
{
    /// <summary>
    /// Instances are bound to a request, because the constructor reads the current HTTP user. The
    /// methods that read or write notes or their source documents find the user's active
    /// UsuariosxEmpresas row, from either that user or an explicit id. They then limit records to
    /// its IdEmpresa.
    /// </summary>
    public class DocumentosNotaCreditoClient
    {

        /// <summary>
        /// Logger taken from the named NLog logger "AppDomainLog". Most catch blocks write only the
        /// exception message. The invoice loader and CrearNotaCredito add a method prefix, and
        /// GetDatosFacturaRelacionada also adds the stack trace.
        /// </summary>
        private NLog.Logger _logger;
        /// <summary>
        /// One context is shared by every method of the instance. Entities loaded by one call stay
        /// tracked for later calls, and any SaveChanges writes all pending changes on it, not only
        /// those of the current method.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Captured once in the constructor. Identity.GetUserId gives the numeric id used for the
        /// company lookup, and Identity.Name is stamped into the creation, modification and
        /// deletion audit fields.
        /// </summary>
        System.Security.Principal.IPrincipal _currentUser;
        /// <summary>
        /// Document type stored on every new credit note header. Together with company,
        /// establishment and point of sale, it selects the note's numbering row in
        /// SecuenciaDocumentos.
        /// </summary>
        const long IdTipoDocumento = 4;

        private CatalogosClient catalogosClient;

        /// <summary>
        /// Type name shown on notes built from invoices. GetDatosLiquidacionRelacionada and
        /// EditarDocumento also use it as the exact Nombre to find in TipoDocumentos, so it must
        /// match that table's text.
        /// </summary>
        const string NombreTipoDocumento = "Nota de crédito";

        private readonly ImpuestosServices listaImpuestos;

        /// <summary>
        /// Cutoff between the two general VAT rates. The display code compares only the date part
        /// and treats a date on or after it as the 15 symbol. CrearNotaCredito and EditarDocumento
        /// instead compare the full emission timestamp with a strict greater-than when they pick
        /// the rate.
        /// </summary>
        DateTime FechaInicio15SRI = new DateTime(2024, 04, 1);
        /// <summary>
        /// Tax ids that products are compared against. CrearNotaCredito, EditarDocumento and
        /// CalcularSubtotalProducto_old refresh it through getIdImpuestosList before they read it.
        /// </summary>
        ImpuestosId impuestosId = new ImpuestosId();

        /// <summary>
        /// Must run inside an HTTP request, because HttpContext.Current is null outside one and
        /// reading its User would throw. Each instance creates its own context, tax service and
        /// catalog client.
        /// </summary>
        public DocumentosNotaCreditoClient()
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = System.Web.HttpContext.Current.User;
            this.listaImpuestos = new ImpuestosServices();
            this.catalogosClient = new CatalogosClient();
        }

        /// <summary>
        /// Returns the tax id set from ImpuestosServices. Callers compare these ids with
        /// Producto.IdImpuesto to decide which VAT bucket a line belongs to.
        /// </summary>
        public ImpuestosId getIdImpuestosList()
        {            
            return this.listaImpuestos.getIdImpuestos();
        }

        /// <summary>
        /// Returns only the current user's numeric id in IdUsuario. If reading or converting the
        /// identity's id throws, the result has Exitoso false and carries the exception message.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario()
        {
            try
            {
                ModeloBaseRespuesta respuesta = new ModeloBaseRespuesta();

                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                respuesta.IdUsuario = IdUsuario;
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta
                {
                    Exitoso = false,
                    Mensaje = ex.Message
                };
            }
        }

        /// <summary>
        /// Prefills a new credit note from an invoice header in DocumentoCabecera and its active
        /// product lines. When idUsuario is given it replaces the HTTP user, so callers without a
        /// web identity can pass one. A document from another company returns the same generic
        /// message as any exception, including a missing id where Find returns null, so a caller
        /// can't tell the cases apart.
        /// </summary>
        public NotaCreditoModel GetDatosFacturaRelacionada(long idDocumentoCabecera, long? idUsuario = null)
        {
            try
            {
                var docCabecera = _context.DocumentoCabecera.Find(idDocumentoCabecera);

                long IdUsuario = idUsuario ?? _currentUser.Identity.GetUserId<long>();
                // FirstOrDefault takes the user's first active company link. Without one,
                // usuarioEmpresa is null, the comparison below throws, and the catch returns the
                // generic failure.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // Company guard: a note may only be built from a document of the user's own
                // company.
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa)
                    return new NotaCreditoModel { Exitoso = false, Mensaje = "Hubo un error al obtener los datos de la nota de crédito " };

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo
                && c.IdEmpresa == docCabecera.IdEmpresa);
                var Establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                var PuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == docCabecera.IdPuntoVenta);
                var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var tipoDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == IdTipoDocumento && c.IdEstablecimiento == Establecimiento.IdEstablecimiento && c.IdPuntoVenta == PuntoVenta.IdPuntoVenta);

                int siguienteSecuencia = _context.DocumentoCabecera.Where(x => x.Activo).Count() + 1;
                int.TryParse(docCabecera.Secuencial, out siguienteSecuencia);
                NotaCreditoModel respuesta = new NotaCreditoModel();

                respuesta.SecuencialDocumentoCabeceraRelacionado = docCabecera.Secuencial;
                respuesta.NombreTipoDocumento = NombreTipoDocumento;

                respuesta.IdDocumentoCabeceraRelacionado = docCabecera.IdDocumentoCabecera;
                respuesta.IdTipoDocumento = docCabecera.IdTipoDocumento;
                respuesta.IdEmpresa = docCabecera.IdEmpresa;
                respuesta.IdEstablecimiento = docCabecera.IdEstablecimiento;
                respuesta.IdPuntoVenta = docCabecera.IdPuntoVenta;
                // The new note's emission date starts at the current time. The invoice date is
                // kept separately in FechaEmisionDocumentoRelacionado for the reference to the
                // modified document.
                respuesta.FechaEmision = DateTime.Now;
                respuesta.FechaEmisionDocumentoRelacionado = docCabecera.FechaEmision;

                respuesta.IdPersona = Persona.IdPersona;
                respuesta.DireccionMatriz = Empresa.Direccion;
                respuesta.DireccionSucursal = Empresa.Direccion;
                respuesta.CodigoEstablecimiento = Establecimiento.Codigo;
                respuesta.CodigoPuntoVenta = PuntoVenta.Codigo;
                respuesta.Info1Direccion = docCabecera.Info1Direccion;
                respuesta.Info2Email = docCabecera.Info2Email;
                respuesta.IdFormaPago = docCabecera.IdFormaPago;
                respuesta.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                // A null ComprobantevSubtotal12 on the invoice becomes 0 in the model.
                respuesta.ComprobantevSubtotal12 = docCabecera.ComprobantevSubtotal12.GetValueOrDefault();
                respuesta.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                respuesta.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                respuesta.ComprobantevTotal = docCabecera.ComprobantevTotal;
                respuesta.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;                
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.NumDocumento = siguienteSecuencia;
                respuesta.DiasCredito = docCabecera.DiasCredito;
                respuesta.NombrePersona = Persona.Ruc + " " + Persona.RazonSocial;
                // Companies without NumDecimales fall back to 2 decimal places for display.
                respuesta.NumeroDecimales = Empresa.NumDecimales.GetValueOrDefault(2);
                respuesta.CodVendedor = docCabecera.CodVendedor;
                respuesta.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                respuesta.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                respuesta.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                respuesta.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                respuesta.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                respuesta.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                respuesta.DocAnulado = docCabecera.DocAnulado;
                respuesta.DocFirmado = docCabecera.DocFirmado;

                respuesta.DocAutorizado = docCabecera.DocAutorizado;
                respuesta.DocEnviar = docCabecera.DocEnviar;
                respuesta.DocFirmado = docCabecera.DocFirmado;
                respuesta.DocRecibido = docCabecera.DocRecibido;
                respuesta.DocRide = docCabecera.DocRide;
                respuesta.DocXmlGenerado = docCabecera.DocXmlGenerado;
                // The label depends only on the invoice's emission date. A date on or after
                // FechaInicio15SRI, compared by day, picks the 15 symbol, and an earlier one picks
                // the 12 symbol. The lines' own taxes aren't consulted.
                string porcentajeIva = docCabecera.FechaEmision.Date >= this.FechaInicio15SRI ? IVA_15_Simbolo : IVA_12_Simbolo;
                respuesta.PorcentajeIVA = porcentajeIva;


                // Only active lines that have a linked Producto are loaded, so free-text invoice
                // lines never reach the credit note.
                var items = _context.DocumentoDetalles.Where(x => x.IdDocumentoCabecera == docCabecera.IdDocumentoCabecera && x.Activo && x.Producto != null ).ToList();
                foreach (var item in items)
                {
                    ItemDocumentNotaCreditoCabeceraModel itemF = new ItemDocumentNotaCreditoCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);

                    itemF.IdNotaCreditoCabecera = item.IdDocumentoCabecera;
                    itemF.IdProducto = item.IdProducto.GetValueOrDefault();
                    // Quantity fallback: a non-positive Cantidad is rebuilt as SubTotal / Precio.
                    // For example, SubTotal 25 and Precio 5 give 5. Without a positive price the
                    // quantity becomes 0.
                    itemF.Cantidad = item.Cantidad > Decimal.Zero ? item.Cantidad: item.Precio > Decimal.Zero? item.SubTotal / item.Precio : Decimal.Zero;
                    itemF.Precio = item.Precio;
                    itemF.Descuento = item.Descuento;
                    itemF.ValorDescuento = item.ValorDescuento.GetValueOrDefault();
                    itemF.Subtotal = item.SubTotal;
                    itemF.Total = item.Total;
                    // The line's own DetalleDocumento text is used as the name when the product
                    // lookup returns nothing.
                    itemF.NombreProducto = producto?.Nombre ?? item.DetalleDocumento;
                    itemF.TienePrecioManual = producto.PrecioManual.GetValueOrDefault();


                    respuesta.Items.Add(itemF);
                }
                respuesta.Exitoso = true;
                return respuesta;
            }
            catch (Exception ex)
            {
                NotaCreditoModel respuesta = new NotaCreditoModel();
                _logger.Error("NotaCreditoClient - GetDatosFacturaRelacionada: " + ex.Message + " ST " + ex.StackTrace);
                respuesta.Exitoso = false;
                respuesta.Mensaje = "Hubo un error al obtener los datos de la nota de crédito ";
                return respuesta;
            }
        }

        /// <summary>
        /// Same prefill as for invoices, but the source is DocumentoCabeceraLiquidaciones and its
        /// detail lines. Afterwards the copied header totals are replaced by a fresh calculation
        /// through CalcularTotalesItems at the settlement's emission date. idUsuario has no default
        /// value, so a caller must pass null explicitly to use the HTTP user.
        /// </summary>
        public NotaCreditoModel GetDatosLiquidacionRelacionada(long idDocumentoCabecera, long? idUsuario)
        {
            try
            {
                var docCabecera = _context.DocumentoCabeceraLiquidaciones.Find(idDocumentoCabecera);

                long IdUsuario = idUsuario ?? _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa)
                    return new NotaCreditoModel { Exitoso = false, Mensaje = "Hubo un error al obtener los datos de la nota de crédito " };

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo
                && c.IdEmpresa == docCabecera.IdEmpresa);
                var Establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                var PuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == docCabecera.IdPuntoVenta);
                var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                // Both type lookups match the exact Nombre text. If a TipoDocumentos row is
                // renamed or deactivated, tipoDocumento is null, the following lines throw, and
                // the catch returns the generic failure.
                var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == NombreTipoDocumento);
                var tipoDocumentoLiquidacion = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Liquidación de compra de bienes o servicios");
                var secuenciaDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento && c.IdEstablecimiento == Establecimiento.IdEstablecimiento && c.IdPuntoVenta == PuntoVenta.IdPuntoVenta);

                NotaCreditoModel respuesta = new NotaCreditoModel();
                respuesta.SecuencialDocumentoCabeceraRelacionado = docCabecera.Secuencial;
                respuesta.NombreTipoDocumento = tipoDocumento.Nombre;
                respuesta.IdDocumentoCabeceraRelacionado = docCabecera.IdDocumentoCabeceraLiquidacion;

                respuesta.IdTipoDocumento = docCabecera.IdTipoDocumento;
                respuesta.IdEmpresa = docCabecera.IdEmpresa;
                respuesta.IdEstablecimiento = docCabecera.IdEstablecimiento;
                respuesta.IdPuntoVenta = docCabecera.IdPuntoVenta;
                // Unlike the invoice path, the note date here is taken from the settlement itself
                // rather than from the current time.
                respuesta.FechaEmision = docCabecera.FechaEmision;
                respuesta.IdPersona = Persona.IdPersona;
                respuesta.Descripcion = docCabecera.Descripcion;
                respuesta.FechaEmision = docCabecera.FechaEmision;
                respuesta.DireccionMatriz = Empresa.Direccion;
                respuesta.DireccionSucursal = Empresa.Direccion;
                respuesta.CodigoEstablecimiento = Establecimiento.Codigo;
                respuesta.CodigoPuntoVenta = PuntoVenta.Codigo;
                respuesta.Info1Direccion = docCabecera.Info1Direccion;
                respuesta.Info2Email = docCabecera.Info2Email;
                respuesta.IdFormaPago = docCabecera.IdFormaPago;
                respuesta.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                respuesta.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                respuesta.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                respuesta.ComprobantevTotal = docCabecera.ComprobantevTotal;
                respuesta.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.DiasCredito = docCabecera.DiasCredito;
                respuesta.NombrePersona = Persona.Ruc + " " + Persona.RazonSocial;
                respuesta.NumeroDecimales = Empresa.NumDecimales.GetValueOrDefault(2);
                respuesta.CodVendedor = docCabecera.CodVendedor;
                respuesta.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                respuesta.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                respuesta.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                respuesta.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                respuesta.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                respuesta.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                respuesta.DocAnulado = docCabecera.DocAnulado;
                respuesta.DocFirmado = docCabecera.DocFirmado;

                respuesta.DocAutorizado = docCabecera.DocAutorizado;
                respuesta.DocEnviar = docCabecera.DocEnviar;
                respuesta.DocFirmado = docCabecera.DocFirmado;
                respuesta.DocRecibido = docCabecera.DocRecibido;
                respuesta.DocRide = docCabecera.DocRide;
                respuesta.DocXmlGenerado = docCabecera.DocXmlGenerado;

                var items = _context.DocumentoDetalleLiquidaciones.Where(x => x.IdDocumentoCabeceraLiquidacion == docCabecera.IdDocumentoCabeceraLiquidacion && x.Activo && x.Producto != null).ToList();
                foreach (var item in items)
                {
                    ItemDocumentNotaCreditoCabeceraModel itemF = new ItemDocumentNotaCreditoCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);

                    itemF.IdNotaCreditoCabecera = item.IdDocumentoCabeceraLiquidacion;
                    itemF.IdProducto = item.IdProducto.GetValueOrDefault();
                    // Cantidad is copied as stored, without the SubTotal / Precio fallback that
                    // invoice lines get.
                    itemF.Cantidad = item.Cantidad;
                    itemF.Precio = item.Precio;
                    itemF.Descuento = item.Descuento;
                    itemF.Subtotal = item.SubTotal;
                    itemF.Total = item.Total;
                    itemF.NombreProducto = producto?.Nombre ?? item.DetalleDocumento;
                    itemF.TienePrecioManual = producto.PrecioManual.GetValueOrDefault();


                    respuesta.Items.Add(itemF);
                }

                // Totals are recomputed from the lines just built, so the header totals copied
                // above are overwritten. Example: a line of 3 at 10 with no discount and a dated
                // tax rule of tarifa 15 gives SubtotalItemsMasIva 30, SubtotalItemsIva 30 × 0.15 =
                // 4.5 and TotalDocumentoElectronico 34.5.
                DocumentoElectronicoTotalesRespuesta totales = this.CalcularTotalesItems(respuesta.Items, Empresa.IdEmpresa, docCabecera.FechaEmision);

                respuesta.ComprobantevTotal = totales.TotalDocumentoElectronico;
                respuesta.TotalDescuento = totales.TotalDescuento;

                respuesta.ComprobantevSubtotal0 = totales.SubtotalItemsCeroIva;

                // ComprobantevIvatotal takes only the 12/15 bucket's tax, because totales keeps
                // the 5 and 8 amounts in separate fields. Subtotal and Subtotal12 both take the
                // taxed base, while 0-rate lines go only to Subtotal0.
                respuesta.ComprobantevIvatotal = totales.SubtotalItemsIva;
                respuesta.ComprobantevSubtotal12 = totales.SubtotalItemsMasIva;
                respuesta.ComprobantevSubtotal = totales.SubtotalItemsMasIva;

                respuesta.Exitoso = true;
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new NotaCreditoModel { Exitoso = false, Mensaje = "Hubo un error al obtener los datos de la nota de crédito " };
            }
        }

        /// <summary>
        /// Dispatches on ETipoDocumento to the invoice loader or the settlement loader. Any other
        /// type returns null rather than a failure model, so callers must check for null.
        /// </summary>
        public NotaCreditoModel GetDatosDocumentoRelacionado(long TipoDocumento, long idDocumentoCabecera, long? idUsuario)
        {

            switch (TipoDocumento)
            {
                case (long)ETipoDocumento.Factura:
                    return GetDatosFacturaRelacionada(idDocumentoCabecera, idUsuario);
                case (long)ETipoDocumento.Liquidancion:
                    return GetDatosLiquidacionRelacionada(idDocumentoCabecera, idUsuario);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Metodo para obtener el subtotal y el iva de un item de factura
        /// </summary>
        /// <param name="peticion">objeto "DocumentoElectronicoSubtotalesPeticion", con los siguietnes datos: IdProducto, Cantidad, PrecioManual, PorcentajeDescuento</param>
        /// <returns> 
        /// Retorna el objeto completo "DocumentoElectronicoSubtotalesRespuesta", no importa calcular y devolver calculo Ice > respuesta.SubtotalItemIce1
        /// </returns>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(
            DocumentoElectronicoSubtotalesPeticion peticion, long IdEmpresa)
        {
            // Divisor that turns stored percentages into fractions within this method. A tarifa of
            // 15 becomes 0.15 as a rate, and a discount of 10 takes one tenth of the line.
            int porcientoIce = 100;
            try
            {
                decimal Iva12 = 0.12M;
                peticion.Fecha = peticion.Fecha;
                // Looks for an active dated tax rule of the product whose FechaInicio–FechaFin
                // window, compared by day and inclusive at both ends, contains peticion.Fecha. If
                // several rules overlap, FirstOrDefault returns one without any ordering.
                // ?.Impuesto gives null when no rule matches.
                var impuesto = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo && x.IdProducto == peticion.IdProducto
                     && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(peticion.Fecha)
                     && DbFunctions.TruncateTime(peticion.Fecha) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

                // A dated rule replaces both the tax id and the general rate. For example, Tarifa
                // 15 gives 15 / 100 = 0.15 for the 12/15 branch, and a null Tarifa gives a rate of
                // 0. The 5 and 8 rates stay fixed.
                if (impuesto != null)
                {
                    peticion.IdImpuesto = impuesto.IdImpuesto;

                    Iva12 = (impuesto.Tarifa / porcientoIce).GetValueOrDefault();
                }
                else
                {
                    // Without a dated rule, the tax id comes from the product record. A positive
                    // but unknown IdProducto makes FirstOrDefault return null, and reading
                    // IdImpuesto throws into the catch. A non-positive IdProducto gives 0, which
                    // matches no case below.
                    peticion.IdImpuesto = peticion.IdProducto > 0 ? _context.Productos.FirstOrDefault(x => x.IdProducto == peticion.IdProducto).IdImpuesto : 0;
                }
                decimal Iva8 = 0.08M; //8%
                decimal Iva5 = 0.05M; //5%
                decimal SubtotalItem = 0;
                decimal importeIvaCalculado = 0;
                decimal importeIva8Calculado = 0;
                decimal importeIva5Calculado = 0;
                decimal subtotalSinIva = 0;
                decimal subtotalNoIva = 0;
                decimal totalDescuento = 0;
                string tipoImpuesto = "";

                decimal? sPorDescuento = peticion.PorcentajeDescuento ?? 0;

                DocumentoElectronicoSubtotalesRespuesta respuesta = new DocumentoElectronicoSubtotalesRespuesta();

                // A line without a product, or with zero or negative quantity, skips pricing. It
                // returns zero amounts with an empty TipoImpuesto, and only ImpuestoAplica is
                // filled.
                if (peticion.IdProducto > 0 && peticion.Cantidad > Decimal.Zero)
                {
                    // Tax ids not handled by any case also keep zero amounts and an empty
                    // TipoImpuesto, so CalcularTotalesItems leaves them out of every bucket and
                    // out of the document total.
                    switch (peticion.IdImpuesto)
                    {
                        case 7://PARA 5
                            // This price choice is repeated in every branch. PrecioManual wins
                            // when it is positive; a null PrecioManual compares false, so the line
                            // then uses Precio. For example, PrecioManual 12, Precio 10 and
                            // Cantidad 2 give 24.
                            if (peticion.PrecioManual > 0)
                            {
                                if (peticion.PrecioManual != null)
                                {
                                    SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                                }
                                else
                                {
                                    SubtotalItem = peticion.Precio * peticion.Cantidad;
                                }
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                            if (peticion.PorcentajeDescuento > 0)
                            {
                                // The tax base subtracts the same percentage of price × quantity,
                                // divided by PorcientoHelper.Porciento100, while the subtotal
                                // itself is discounted only after the switch. If that divisor
                                // turns 10 into 0.10, a subtotal of 100 gets IVA (100 − 10) × 0.05
                                // = 4.5.
                                decimal valorDescuento2 = (peticion.PrecioManual > 0 && peticion.PrecioManual != null ? (decimal)peticion.PrecioManual : peticion.Precio) * peticion.Cantidad * (decimal)(peticion.PorcentajeDescuento / PorcientoHelper.Porciento100);
                                importeIva5Calculado = (SubtotalItem - valorDescuento2) * Iva5;
                            }
                            else
                            {
                                importeIva5Calculado = SubtotalItem * Iva5;
                            }

                            // subtotalSinIva holds the pre-tax base of the taxed buckets. It stays
                            // at zero for 0% and non-taxed lines, which later stops the discount
                            // from being subtracted from it.
                            subtotalSinIva = SubtotalItem;
                            
                            tipoImpuesto = IVA_5_Simbolo;

                            break;

                        // Same steps as the previous case, but with the fixed Iva8 rate, the
                        // importeIva8Calculado amount and the 8 symbol.
                        case 5:// PARA 8
                            if (peticion.PrecioManual > 0)
                            {
                                if (peticion.PrecioManual != null)
                                {
                                    SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                                }
                                else
                                {
                                    SubtotalItem = peticion.Precio * peticion.Cantidad;
                                }
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                            if (peticion.PorcentajeDescuento > 0)
                            {
                                decimal valorDescuento2 = (peticion.PrecioManual > 0 && peticion.PrecioManual != null ? (decimal)peticion.PrecioManual : peticion.Precio) * peticion.Cantidad * (decimal)(peticion.PorcentajeDescuento / PorcientoHelper.Porciento100);
                                importeIva8Calculado = (SubtotalItem - valorDescuento2) * Iva8;
                            }
                            else
                            {
                                importeIva8Calculado = SubtotalItem * Iva8;
                            }

                            subtotalSinIva = SubtotalItem;

                            tipoImpuesto = IVA_8_Simbolo;
                            break;


                        // Ids 1 and 6 share one calculation at the rate from the dated rule, or
                        // 0.12 when no rule was found. Only the returned symbol depends on which
                        // of the two ids it is.
                        case 1:// PARA 12
                        case 6:// PARA 15
                            if (peticion.PrecioManual > 0)
                            {
                                if (peticion.PrecioManual != null)
                                {
                                    SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                                }
                                else
                                {
                                    SubtotalItem = peticion.Precio * peticion.Cantidad;
                                }
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                            if (peticion.PorcentajeDescuento > 0)
                            {
                                decimal valorDescuento2 = (peticion.PrecioManual > 0 && peticion.PrecioManual != null ? (decimal)peticion.PrecioManual : peticion.Precio) * peticion.Cantidad * (decimal)(peticion.PorcentajeDescuento / PorcientoHelper.Porciento100);
                                importeIvaCalculado = (SubtotalItem - valorDescuento2) * Iva12;
                            }
                            else
                            {
                                importeIvaCalculado = SubtotalItem * Iva12;
                            }

                            subtotalSinIva = SubtotalItem;
                            
                            tipoImpuesto = peticion.IdImpuesto == 1
                                        ? IVA_12_Simbolo : IVA_15_Simbolo;

                            break;
                        // 0% lines set only SubtotalItem. They get no tax amount and no
                        // subtotalSinIva, so their discount later reduces SubtotalItem alone.
                        case 2:// PARA 0%
                            if (peticion.PrecioManual > 0)
                            {
                                if (peticion.PrecioManual != null)
                                {
                                    SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                                }
                                else
                                {
                                    SubtotalItem = peticion.Precio * peticion.Cantidad;
                                }
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                            tipoImpuesto = IVA_0_Simbolo;
                            break;
                        // Non-taxed lines put the amount into subtotalNoIva and mirror it in
                        // SubtotalItem. The variable starts at zero, so += acts as a plain
                        // assignment within one call.
                        case 3://No grava impuesto
                            if (peticion.PrecioManual > 0)
                            {
                                if (peticion.PrecioManual != null)
                                {
                                    subtotalNoIva += (decimal)peticion.PrecioManual * peticion.Cantidad;
                                }
                                else
                                {
                                    subtotalNoIva += peticion.Precio * peticion.Cantidad;
                                }
                            }
                            else
                            {
                                subtotalNoIva += peticion.Precio * peticion.Cantidad;
                            }
                            SubtotalItem = subtotalNoIva;
                            tipoImpuesto = Sin_IVA_Simbolo;
                            break;
                    }
                }

                // ImpuestoAplica depends only on the request date, compared by day and inclusive
                // at FechaInicio15SRI, not on the line's tax. CalcularTotalesItems uses it to
                // build the column labels.
                respuesta.ImpuestoAplica = peticion.Fecha.Date >= this.FechaInicio15SRI ? IVA_15_Simbolo : IVA_12_Simbolo;
                respuesta.SubtotalItem = SubtotalItem;
                respuesta.SubtotalItemIva = importeIvaCalculado;
                respuesta.SubtotalItemIva8 = importeIva8Calculado;
                respuesta.SubtotalItemIva5 = importeIva5Calculado;
                respuesta.TipoImpuesto = tipoImpuesto;
                respuesta.SubtotalSinIva = subtotalSinIva;
                respuesta.SubtotalNoObjetoIva = subtotalNoIva;
                // The 8 and 5 tax amounts are exposed twice. CalcularTotalesItems reads
                // SubtotalItemIva8/5 for the buckets and SubtotalIva8/5 for the document total.
                respuesta.SubtotalIva8 = importeIva8Calculado;
                respuesta.SubtotalIva5 = importeIva5Calculado;
               
                // The discount uses the fixed divisor 100. For example, a subtotal of 30 with 10
                // gives totalDescuento 3 and SubtotalItem 27, and SubtotalSinIva drops to 27 only
                // when it was positive. For non-taxed lines SubtotalItem is reduced, but
                // SubtotalNoObjetoIva keeps the undiscounted amount.
                if (peticion.PorcentajeDescuento != null && peticion.PorcentajeDescuento > 0)
                {
                    totalDescuento = respuesta.SubtotalItem * (sPorDescuento.Value / porcientoIce);
                    respuesta.SubtotalItem = respuesta.SubtotalItem - totalDescuento;

                    respuesta.SubtotalItem = respuesta.SubtotalItem;
                    respuesta.TotalDescuentoItem = totalDescuento;

                    if (subtotalSinIva > decimal.Zero)
                    {
                        respuesta.SubtotalSinIva = respuesta.SubtotalSinIva - totalDescuento;
                        respuesta.SubtotalSinIva = respuesta.SubtotalSinIva;
                        respuesta.TotalDescuentoItem = totalDescuento;
                    }
                }
                return respuesta;
            }
            catch (Exception ex)
            {
                // Any exception, such as an unknown product id, returns Exitoso false with the
                // message and no TipoImpuesto, so the totals routines skip that line.
                _logger.Error(ex.Message);
                return new DocumentoElectronicoSubtotalesRespuesta { Exitoso = false, Mensaje = "Error al obtener subtotal del producto." };
            }
        }

        /// <summary>
        /// Pricing variant that takes the product from the catalog list for the company and the
        /// HTTP user. The product's own PrecioManual flag decides whether the request price or the
        /// catalog price is used. Both the 12 and 15 tax ids are taxed with ImpuestosServices.Iva15
        /// and labeled SimboloPorcentaje15, and no 5 or 8 branches exist.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto_old(
            DocumentoElectronicoSubtotalesPeticion peticion, long IdEmpresa)
        {
            int porcientoIce = 100;
            try
            {
                this.impuestosId = this.getIdImpuestosList();
                int IdUsuario = _currentUser.Identity.GetUserId<int>();
                // An id that isn't in the returned list leaves producto null. Reading IdImpuesto
                // below then throws, and the catch returns the failure.
                var producto = this.catalogosClient.GetProductos(IdEmpresa, IdUsuario).FirstOrDefault(x => x.IdProducto == peticion.IdProducto);

                decimal SubtotalItem = 0;
                decimal importeIvaCalculado = 0;
                decimal subtotalSinIva = 0;
                decimal subtotalNoIva = 0;
                decimal totalDescuento = peticion.ValorDescuento ?? 0;
                decimal? sPorDescuento = peticion.PorcentajeDescuento ?? 0;
                string tipoImpuesto = "";
                DocumentoElectronicoSubtotalesRespuesta respuesta = new DocumentoElectronicoSubtotalesRespuesta();

                if (peticion.IdProducto > 0 && peticion.Cantidad > Decimal.Zero)
                {
                    long idImpuesto = producto.IdImpuesto;
                    if (idImpuesto == this.impuestosId.IdImpuestoIva15 || idImpuesto == this.impuestosId.IdImpuestoIva12)
                    {
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            SubtotalItem = producto.Precio * peticion.Cantidad;
                        }
                        if (peticion.PorcentajeDescuento > 0)
                        {
                            // The discount base uses the request price only when the request's
                            // TienePrecioManual is true, and otherwise the catalog price.
                            decimal valorDescuento2 = (peticion.TienePrecioManual ? peticion.Precio : producto.Precio) * peticion.Cantidad * (decimal)(peticion.PorcentajeDescuento / PorcientoHelper.Porciento100);
                            importeIvaCalculado = (SubtotalItem - valorDescuento2) * ImpuestosServices.Iva15;
                        }
                        else
                        {
                            importeIvaCalculado = SubtotalItem * ImpuestosServices.Iva15;
                        }

                        subtotalSinIva = SubtotalItem;

                        tipoImpuesto = ImpuestosServices.SimboloPorcentaje15;
                    }
                    else if (idImpuesto == this.impuestosId.IdImpuestoIva0)
                    {
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                SubtotalItem = (decimal)peticion.PrecioManual * peticion.Cantidad;
                            }
                            else
                            {
                                SubtotalItem = peticion.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            SubtotalItem = producto.Precio * peticion.Cantidad;
                        }
                        tipoImpuesto = ImpuestosServices.SimboloPorcentaje0;
                    }
                    else if (idImpuesto == this.impuestosId.IdImpuestoNoIva) //No grava impuesto
                    {
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subtotalNoIva += (decimal)peticion.PrecioManual * peticion.Cantidad;
                            }
                            else
                            {
                                subtotalNoIva += peticion.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subtotalNoIva += producto.Precio * peticion.Cantidad;
                        }
                        SubtotalItem = subtotalNoIva;
                        tipoImpuesto = ImpuestosServices.SimboloNoIva;
                    }
                }

                respuesta.SubtotalItem = SubtotalItem;
                respuesta.SubtotalItemIva = importeIvaCalculado;
                respuesta.TipoImpuesto = tipoImpuesto;
                respuesta.SubtotalSinIva = subtotalSinIva;
                respuesta.SubtotalNoObjetoIva = subtotalNoIva;

                // Same discount rule as the current method: percentage over 100, subtracted from
                // SubtotalItem. SubtotalSinIva and TotalDescuentoItem change only for taxed lines.
                if (peticion.PorcentajeDescuento != null && peticion.PorcentajeDescuento > 0)
                {
                    totalDescuento = respuesta.SubtotalItem * (sPorDescuento.Value / porcientoIce);
                    respuesta.SubtotalItem = respuesta.SubtotalItem - totalDescuento;

                    if (subtotalSinIva > decimal.Zero)
                    {
                        respuesta.SubtotalSinIva = respuesta.SubtotalSinIva - totalDescuento;
                        respuesta.TotalDescuentoItem = totalDescuento;
                    }
                }
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error("NotasCreditoClient - CalcularSubtotalProducto" + ex.Message + " ST: " + ex.StackTrace);
                return new DocumentoElectronicoSubtotalesRespuesta { Exitoso = false, Mensaje = "Error al obtener subtotal del producto." };
            }
        }

        //Calcula los totales del +Documento Electronico es decir en Items a facturar
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentNotaCreditoCabeceraModel> items, long IdEmpresa, DateTime? fecha = null)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta respuesta = new DocumentoElectronicoTotalesRespuesta();
                foreach (var item in items) //CALCULA TOTALES USANDO CALCULAR SUBTOTAL
                {
                    // IdImpuesto doesn't pick the branch. CalcularSubtotalProducto always replaces
                    // it with the id from a dated rule, the product's id, or 0.
                    DocumentoElectronicoSubtotalesPeticion sPeticion = new DocumentoElectronicoSubtotalesPeticion
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.Descuento,
                        IdImpuesto = 5,
                        Precio = item.Precio,
                        Fecha = fecha ?? FechaInicio15SRI
                    };
                    DocumentoElectronicoSubtotalesRespuesta sRespuesta = CalcularSubtotalProducto(sPeticion, IdEmpresa);
                    // The labels come from the date-based ImpuestoAplica and are overwritten by
                    // each line. Because all lines share one date, the labels are the same for
                    // every line.
                    respuesta.SubtotalIVA = "Subtotal " + sRespuesta.ImpuestoAplica;
                    respuesta.SimboloIVA = "IVA " + sRespuesta.ImpuestoAplica;
                    // The buckets follow TipoImpuesto: 12 and 15 share SubtotalItemsMasIva and
                    // SubtotalItemsIva, 0% adds the discounted SubtotalItem, and non-taxed adds
                    // SubtotalNoObjetoIva. A failed or unpriced line has no TipoImpuesto, matches
                    // no case, and adds nothing to these fields.
                    switch (sRespuesta.TipoImpuesto)
                    {
                        case IVA_5_Simbolo:
                            respuesta.SubtotalItemsMasIva5 += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva5 += sRespuesta.SubtotalItemIva5;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_8_Simbolo:
                            respuesta.SubtotalItemsMasIva8 += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva8 += sRespuesta.SubtotalItemIva8;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_12_Simbolo:
                            respuesta.SubtotalItemsMasIva += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva += sRespuesta.SubtotalItemIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_15_Simbolo:
                            respuesta.SubtotalItemsMasIva += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva += sRespuesta.SubtotalItemIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_0_Simbolo:
                            respuesta.SubtotalItemsCeroIva += sRespuesta.SubtotalItem;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case Sin_IVA_Simbolo:
                            respuesta.SubtotalItemsNoGrabaIva += sRespuesta.SubtotalNoObjetoIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                    }
                    // Document total = discounted subtotal plus every tax amount. For example, a
                    // line of 30 with discount 10 at rate 0.15 adds 27 + 4.05 = 31.05, provided
                    // the tax base discount also works out to 3.
                    respuesta.TotalDocumentoElectronico += sRespuesta.SubtotalItem + sRespuesta.SubtotalItemIva + sRespuesta.SubtotalIva8 + sRespuesta.SubtotalIva5;

                }
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new DocumentoElectronicoTotalesRespuesta
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }

        /// <summary>
        /// Totals variant that still calls the current CalcularSubtotalProducto but sets no Fecha,
        /// so pricing sees the default DateTime. That date's dated rules, or else the product tax
        /// and 0.12, decide the rate, and ImpuestoAplica resolves to the 12 symbol. It has no 5 or
        /// 8 buckets and leaves their tax out of TotalDocumentoElectronico.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems_old(List<ItemDocumentNotaCreditoCabeceraModel> items, long IdEmpresa)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta respuesta = new DocumentoElectronicoTotalesRespuesta();
                foreach (var item in items)
                {
                    DocumentoElectronicoSubtotalesPeticion sPeticion = new DocumentoElectronicoSubtotalesPeticion
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        Precio = item.Precio,
                        TienePrecioManual = item.TienePrecioManual,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.Descuento,
                        ValorDescuento = item.ValorDescuento
                    };
                    DocumentoElectronicoSubtotalesRespuesta sRespuesta = CalcularSubtotalProducto(sPeticion, IdEmpresa);
                    switch (sRespuesta.TipoImpuesto)
                    {
                        case IVA_15_Simbolo:
                            respuesta.SubtotalItemsMasIva += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva += sRespuesta.SubtotalItemIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_12_Simbolo:
                            respuesta.SubtotalItemsMasIva += sRespuesta.SubtotalSinIva;
                            respuesta.SubtotalItemsIva += sRespuesta.SubtotalItemIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case IVA_0_Simbolo:
                            respuesta.SubtotalItemsCeroIva += sRespuesta.SubtotalItem;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                        case Sin_IVA_Simbolo:
                            respuesta.SubtotalItemsNoGrabaIva += sRespuesta.SubtotalNoObjetoIva;
                            respuesta.TotalDescuento += sRespuesta.TotalDescuentoItem;
                            break;
                    }
                    respuesta.TotalDocumentoElectronico += sRespuesta.SubtotalItem + sRespuesta.SubtotalItemIva;

                }
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new DocumentoElectronicoTotalesRespuesta
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }

        /// <summary>
        /// Marks every listed note of the user's company as annulled in one transaction. Ids of
        /// other companies, or ids that don't exist, are skipped without notice. Inactive notes are
        /// included, and an empty array commits without changes. Unlike the single-note version,
        /// DocAutorizado is left unchanged.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                foreach (var registro in _context.NotaCreditoCabeceras.Where(x => ids.Contains(x.IdNotaCreditoCabecera) && x.IdEmpresa == usuarioEmpresa.IdEmpresa).ToList())
                {
                    registro.DocAnulado = true;
                    registro.FechaAnulacion = DateTime.Now;
                    registro.UsuarioModificacion = _currentUser.Identity.Name;
                    registro.FechaModificacion = DateTime.Now;
                }
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                // Rollback discards the flags set above when SaveChanges or Commit fails, and the
                // caller gets a generic failure.
                transaction.Rollback();
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }

        /// <summary>
        /// Annuls one active note of the user's company and clears DocAutorizado, so listings and
        /// GetConteoDocumentos treat it as annulled and unauthorized. A missing, inactive or
        /// foreign note returns a failure without writing anything.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronico(long id)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var registro = _context.NotaCreditoCabeceras.FirstOrDefault(x => x.IdNotaCreditoCabecera == id && x.Activo && x.IdEmpresa == usuarioEmpresa.IdEmpresa);
                if (registro != null)
                {
                    registro.DocAutorizado = false;
                    registro.DocAnulado = true;
                    registro.FechaAnulacion = DateTime.Now;
                    registro.UsuarioModificacion = _currentUser.Identity.Name;
                    registro.FechaModificacion = DateTime.Now;
                    _context.SaveChanges();
                    transaction.Commit();
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    return new ModeloBaseRespuesta
                    {
                        Exitoso = false,
                        Mensaje = "No existe documento electronico."
                    };
                }
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }

        /// <summary>
        /// Marks a note as collected by stamping FechaCobrado, because the listings derive
        /// DocCobrado from that field being set. Activo isn't checked, and a repeated call moves
        /// the date forward.
        /// </summary>
        public ModeloBaseRespuesta AplicarCobro(long id)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var registro = _context.NotaCreditoCabeceras.FirstOrDefault(x => x.IdNotaCreditoCabecera == id && x.IdEmpresa == usuarioEmpresa.IdEmpresa);
                if (registro != null)
                {
                    registro.FechaCobrado = DateTime.Now;
                    registro.UsuarioModificacion = _currentUser.Identity.Name;
                    registro.FechaModificacion = DateTime.Now;
                    _context.SaveChanges();
                    transaction.Commit();
                    return new ModeloBaseRespuesta();
                }
                else
                {
                    return new ModeloBaseRespuesta
                    {
                        Exitoso = false,
                        Mensaje = "No existe documento electronico."
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                transaction.Rollback();
                return new ModeloBaseRespuesta
                {
                    Exitoso = false,
                    Mensaje = "Error Interno contactar a soporte."
                };
            }
        }

        /// <summary>
        /// In one transaction: inserts the credit note header, numbers it from the matching
        /// sequence row, copies the related invoice's active product lines, then recomputes the tax
        /// subtotals from the saved lines. Failures return the model with Exitoso false and the
        /// exception message. The using block disposes the uncommitted transaction, so none of the
        /// call's writes remain.
        /// </summary>
        public NotaCreditoModel CrearNotaCredito(NotaCreditoModel modelo, long? idUsuario = null)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = idUsuario.HasValue ? idUsuario.Value : _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                // A null model returns null before anything is written.
                if (modelo == null)
                {
                    return null;
                }

                // The related document must be active and belong to the user's company. Otherwise
                // DocumentoRelacionado is null, the line copy below throws, and the header and the
                // sequence increment are undone with the transaction.
                var DocumentoRelacionado = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo &&
                                c.IdDocumentoCabecera == modelo.IdDocumentoCabeceraRelacionado && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo
                                && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);

                var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // The numbering row is keyed by company, IdTipoDocumento, establishment and point
                // of sale. Without it the note can't get a number, so the method stops with an
                // error message.
                var secuenciaDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa
                 && c.IdTipoDocumento == IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);
                if (secuenciaDocumento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia seleccionada no es valida.";
                    return modelo;
                }

                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }

                if (puntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (secuenciaDocumento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                AgricolaData.Entities.NotaCreditoCabecera registro = new NotaCreditoCabecera();
                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                // The due date equals the emission date. A null DiasCredito is stored as 0 in
                // DiasVencimiento.
                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocModificado = modelo.SecuencialDocumentoCabeceraRelacionado;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.DiasVencimiento = modelo.DiasCredito.GetValueOrDefault();
                registro.CodVendedor = modelo.CodVendedor;

                // New notes start with the signing, authorization, sending and XML flags all
                // false, so listings show them as pending.
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.ComprobantevDescuentoTotal = modelo.ComprobantevDescuentoTotal;
                registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                registro.RazonModificacion = modelo.RazonModificacion;
                registro.Descripcion = modelo.Descripcion;

                if (Empresa != null && Empresa.IdEmpresa > 0)
                {
                    registro.IdEmpresa = Empresa.IdEmpresa;
                }

                if (modelo.IdTipoDocumentoModificado > 0)
                {
                    registro.IdTipoDocumentoModificado = modelo.IdTipoDocumentoModificado;
                }


                registro.IdTipoDocumento = IdTipoDocumento;

                if (modelo.IdPersona > 0)
                {
                    // When IdPersona is positive, the customer must be active. Otherwise Persona
                    // is null, this line throws, and the catch rolls everything back.
                    registro.IdPersona = Persona.IdPersona;
                }

                if (modelo.IdFormaPago > 0)
                {
                    registro.IdFormaPago = modelo.IdFormaPago;
                }

                if (establecimiento.IdEstablecimiento > 0)
                {
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                }

                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                {
                    registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                }

                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;


                // Number format: establishment code, point-of-sale code and the current counter
                // padded to nine digits. For example, codes 001 and 002 with counter 45 give
                // 001-002-000000045.
                registro.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuenciaDocumento.SecuenciaDocumento.ToString("D9");

                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;

                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                // The header records SYSTEM as its creator, while the detail lines record the HTTP
                // user's name.
                registro.UsuarioCreacion = "SYSTEM";

                _context.NotaCreditoCabeceras.Add(registro);
                // The first save assigns IdNotaCreditoCabecera. The counter advances only when an
                // id came back, and both saves stay inside the transaction, so a later failure
                // rolls back the used number too.
                _context.SaveChanges();
                if (registro.IdNotaCreditoCabecera > 0)
                {
                    secuenciaDocumento.SecuenciaDocumento = secuenciaDocumento.SecuenciaDocumento + 1;
                    _context.SaveChanges();

                }
                // Lines come from the stored invoice's DocumentoDetalles, not from modelo.Items.
                // Only active lines with a product are copied.
                var items = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == DocumentoRelacionado.IdDocumentoCabecera && c.Producto != null);
                foreach (var item in items)
                {

                    AgricolaData.Entities.NotaCreditoDetalle registroDetalle = new AgricolaData.Entities.NotaCreditoDetalle();
                    registroDetalle.IdNotaCreditoCabecera = registro.IdNotaCreditoCabecera;
                    registroDetalle.IdProducto = item.IdProducto;
                    // Quantity uses CantidadModificado when it is positive. Otherwise it is
                    // SubTotal / Precio, or 0 without a positive price.
                    registroDetalle.Cantidad = item.CantidadModificado > Decimal.Zero ? item.CantidadModificado.GetValueOrDefault() : item.Precio > Decimal.Zero ? item.SubTotal / item.Precio : Decimal.Zero;
                    registroDetalle.Descuento = item.Descuento;
                    registroDetalle.ValorDescuento = item.ValorDescuento.GetValueOrDefault();
                    // An active unit of measure named exactly "Unidad" must exist. Without it this
                    // line throws and the whole creation rolls back.
                    registroDetalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                    registroDetalle.Precio = item.Precio;
                    // SubTotal is quantity × price before discount, and Total subtracts the
                    // invoice line's stored ValorDescuento. That discount is copied unchanged even
                    // when the quantity differs: quantity 2 at 10 with a stored discount of 1
                    // gives SubTotal 20 and Total 19.
                    registroDetalle.SubTotal = registroDetalle.Cantidad * item.Precio;
                    registroDetalle.Total = registroDetalle.Cantidad * item.Precio - registroDetalle.ValorDescuento.Value;
                    registroDetalle.DetalleDocumento = item.DetalleDocumento;

                    registroDetalle.Activo = true;
                    registroDetalle.FechaCreacion = DateTime.Now;
                    registroDetalle.UsuarioCreacion = _currentUser.Identity.Name;

                    _context.NotaCreditoDetalles.Add(registroDetalle);
                }

                _context.SaveChanges();

                impuestosId = getIdImpuestosList();
                decimal ComprobantevIvatotal = 0;
                decimal ComprobantevSubtotal0 = 0;
                decimal ComprobantevSubtotalNoIva = 0;
                decimal ComprobantevSubtotal5 = 0;
                decimal ComprobantevSubtotal12 = 0;

                // Tax subtotals are rebuilt from the saved detail rows, with SubTotal minus
                // ValorDescuento as each line's base. In the example above that is 20 − 1 = 19.
                foreach (var item in _context.NotaCreditoDetalles.Where(c => c.IdNotaCreditoCabecera == registro.IdNotaCreditoCabecera).ToList())
                {
                    Producto producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                    decimal totalDescuento = item.ValorDescuento.GetValueOrDefault();

                    // The 12/15 rate depends on the note's full emission timestamp being strictly
                    // after FechaInicio15SRI, so an emission exactly at that instant still uses
                    // Iva12. The example base of 19 adds 19 × the chosen rate to the IVA total and
                    // 19 to ComprobantevSubtotal12.
                    if (producto.Impuesto.IdImpuesto == impuestosId.IdImpuestoIva12 || producto.Impuesto.IdImpuesto == impuestosId.IdImpuestoIva15)
                    {
                        decimal porcentajeIva = (registro.FechaEmision > this.FechaInicio15SRI ? ImpuestosServices.Iva15 : ImpuestosServices.Iva12);

                        ComprobantevIvatotal += (item.SubTotal - totalDescuento) * porcentajeIva;
                        ComprobantevSubtotal12 += item.SubTotal - totalDescuento;
                    }
                    else if (producto.IdImpuesto == impuestosId.IdImpuestoIva5)
                    {
                        ComprobantevIvatotal += (item.SubTotal - totalDescuento) * ImpuestosServices.Iva5;
                        ComprobantevSubtotal5 += item.SubTotal - totalDescuento;
                    }
                    else if (producto.Impuesto.IdImpuesto == impuestosId.IdImpuestoIva0)
                    {
                        ComprobantevSubtotal0 += item.SubTotal - totalDescuento;
                    }
                    else
                    {
                        ComprobantevSubtotalNoIva += item.SubTotal - totalDescuento;
                    }
                }

                registro.ComprobantevIvatotal = ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = ComprobantevSubtotal0;
                registro.ComprobantevSubtotalNoIva = ComprobantevSubtotalNoIva;
                registro.ComprobantevSubtotal12 = ComprobantevSubtotal12;
                // The Iva5 base has no column of its own but is included in both sums.
                // ComprobantevSubSinImpuesto leaves out the non-taxed amounts, and
                // ComprobantevTotal keeps the value sent in the model.
                registro.ComprobantevSubtotal = ComprobantevSubtotal0 + ComprobantevSubtotal12 + ComprobantevSubtotal5 + ComprobantevSubtotalNoIva;
                registro.ComprobantevSubSinImpuesto = ComprobantevSubtotal0 + ComprobantevSubtotal12 + ComprobantevSubtotal5;

                _context.SaveChanges();
                transaction.Commit();
                modelo.IdNotaCreditoCabecera = registro.IdNotaCreditoCabecera;
                modelo.Exitoso = true;
                return modelo;

            }
            catch (Exception ex)
            {
                _logger.Error("NotasCreditoClient - CrearNotaCredito" + ex.Message + " Secuencial: " + modelo.Secuencial + " Empresa: " + modelo.IdEmpresa);

                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                return modelo;
            }
        }

        /// <summary>
        /// Loads a stored credit note with its active product lines, for display or editing.
        /// IdNotaCreditodDetalle is filled so EditarDocumento can match edited lines back to stored
        /// rows. A note of another company, or any exception, returns a new empty model rather than
        /// an error message.
        /// </summary>
        public NotaCreditoModel GetDatosNotaCredito(long IdNotaCreditoCabecera)
        {
            try
            {
                var docCabecera = _context.NotaCreditoCabeceras.Find(IdNotaCreditoCabecera);
                var IdUsuario = _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (docCabecera.IdEmpresa != usuarioEmpresa.IdEmpresa)
                    return new NotaCreditoModel();

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo
                && c.IdEmpresa == docCabecera.IdEmpresa);
                var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento);
                var Establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                var PuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == docCabecera.IdPuntoVenta);
                var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                NotaCreditoModel respuesta = new NotaCreditoModel();

                respuesta.IdNotaCreditoCabecera = IdNotaCreditoCabecera;
                respuesta.IdTipoDocumento = docCabecera.IdTipoDocumento;
                respuesta.IdEmpresa = docCabecera.IdEmpresa;
                respuesta.IdEstablecimiento = docCabecera.IdEstablecimiento;
                respuesta.IdPuntoVenta = docCabecera.IdPuntoVenta;
                respuesta.FechaEmision = docCabecera.FechaEmision;

                respuesta.IdPersona = Persona.IdPersona;
                respuesta.Descripcion = docCabecera.Descripcion;
                respuesta.DireccionMatriz = Empresa.Direccion;
                respuesta.DireccionSucursal = Empresa.Direccion;
                respuesta.Info1Direccion = docCabecera.Info1Direccion;
                respuesta.Info2Email = docCabecera.Info2Email;
                respuesta.IdFormaPago = docCabecera.IdFormaPago;
                respuesta.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                respuesta.ComprobantevSubtotal12 = docCabecera.ComprobantevSubtotal12;
                respuesta.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                respuesta.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                respuesta.ComprobantevTotal = docCabecera.ComprobantevTotal;
                respuesta.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;
                respuesta.ComprobantevSubtotalNoIva = docCabecera.ComprobantevSubtotalNoIva;
                respuesta.ComprobantevSubSinImpuesto = docCabecera.ComprobantevSubSinImpuesto;
                respuesta.Secuencial = docCabecera.Secuencial;
                respuesta.NombrePersona = Persona.Ruc + " " + Persona.RazonSocial;
                respuesta.NumeroDecimales = Empresa.NumDecimales.GetValueOrDefault(2);
                respuesta.NombreTipoDocumento = docCabecera.TipoDocumento.Nombre;
                respuesta.CodVendedor = docCabecera.CodVendedor;
                respuesta.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                respuesta.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                respuesta.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                respuesta.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                respuesta.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                respuesta.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                respuesta.DocAnulado = docCabecera.DocAnulado;
                respuesta.DocFirmado = docCabecera.DocFirmado;
                respuesta.DocAutorizado = docCabecera.DocAutorizado;
                respuesta.DocEnviar = docCabecera.DocEnviar;
                respuesta.DocFirmado = docCabecera.DocFirmado;
                respuesta.DocRecibido = docCabecera.DocRecibido;
                respuesta.DocRide = docCabecera.DocRide;
                respuesta.DocXmlGenerado = docCabecera.DocXmlGenerado;

                // Same day-based label rule as in the invoice loader, applied to the credit note's
                // own emission date.
                string porcentajeIva = docCabecera.FechaEmision.Date >= this.FechaInicio15SRI ? IVA_15_Simbolo : IVA_12_Simbolo;
                respuesta.PorcentajeIVA = porcentajeIva;


                var items = _context.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == docCabecera.IdNotaCreditoCabecera && x.Activo && x.Producto != null).ToList();
                foreach (var item in items)
                {
                    ItemDocumentNotaCreditoCabeceraModel itemF = new ItemDocumentNotaCreditoCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);

                    itemF.IdNotaCreditoCabecera = item.IdNotaCreditoCabecera;
                    itemF.IdNotaCreditodDetalle = item.IdNotaCreditoDetalle;
                    itemF.IdProducto = item.IdProducto.GetValueOrDefault();
                    itemF.Cantidad = item.Cantidad;
                    itemF.Precio = item.Precio;
                    itemF.Descuento = item.Descuento;
                    itemF.Subtotal = item.SubTotal;
                    itemF.Total = item.Total;
                    itemF.NombreProducto = producto?.Nombre ?? item.DetalleDocumento;
                    itemF.TienePrecioManual = producto.PrecioManual != null ? (bool)producto.PrecioManual : false;


                    respuesta.Items.Add(itemF);
                }
                return respuesta;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new NotaCreditoModel();
            }
        }
        /// <summary>
        /// Updates a note that isn't authorized yet. It validates the input, rewrites the header,
        /// soft-deletes lines that were not sent back, updates or inserts the lines that were sent,
        /// and recomputes the tax subtotals, all in one transaction. Validation problems come back
        /// in the model's message. Exceptions roll back and are rethrown, so unlike the other
        /// writers here, callers must handle them.
        /// </summary>
        public NotaCreditoModel EditarDocumento(NotaCreditoModel modelo, long? idUsuario = null)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var IdUsuario = idUsuario.HasValue ? idUsuario.Value : _currentUser.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                if (modelo == null)
                {
                    return null;
                }

                // An empty item list is rejected before anything else, so a note can't be edited
                // down to no lines.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                if (modelo.PorcentajeDescuento.Equals(null))
                {
                    modelo.PorcentajeDescuento = 0;
                }

                // Rejects an unset emission date by comparing its text form with the default
                // DateTime text. That text depends on the current culture's date format.
                if (modelo.FechaEmision == null || modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta.";
                    return modelo;
                }

                // Days of credit must be positive. A null DiasCredito compares false and passes
                // this check.
                if (modelo.DiasCredito <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que los días de crédito sean correctos.";
                    return modelo;
                }


                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la forma de pago sea correcta.";
                    return modelo;
                }

                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la persona sea la correcta.";
                    return modelo;
                }

                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Nota de Credito debe tener al menos un item agregado.";
                    return modelo;
                }

                var Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo
                && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                // The type must be an active SRI document named NombreTipoDocumento. If no such
                // row exists, reading its IdTipoDocumento below throws and the edit rolls back.
                var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == NombreTipoDocumento && c.DocumentoSri == true);
                var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                // The note must belong to the user's company. An unknown id leaves registro null,
                // and the next line throws into the rollback-and-rethrow path.
                var registro = _context.NotaCreditoCabeceras.FirstOrDefault(c => c.IdNotaCreditoCabecera == modelo.IdNotaCreditoCabecera && c.IdEmpresa == Empresa.IdEmpresa);

                // Authorized notes are locked. The failure model returned here is a new object,
                // not the caller's modelo.
                if (registro.DocAutorizado == true)
                    return new NotaCreditoModel() { Exitoso = false, Mensaje = "Documento no apto para editar. Ya está autorizado opr el SRI" };

                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.CodVendedor = modelo.CodVendedor;
                // Editing resets the signing, authorization, sending and XML flags, so the note
                // counts as pending again in listings.
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;

                if (Empresa != null && Empresa.IdEmpresa > 0)
                {
                    registro.IdEmpresa = Empresa.IdEmpresa;
                }

                if (tipoDocumento.IdTipoDocumento > 0)
                {
                    registro.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                }

                if (modelo.IdPersona > 0)
                {
                    registro.IdPersona = Persona.IdPersona;
                }

                if (modelo.IdFormaPago > 0)
                {
                    registro.IdFormaPago = modelo.IdFormaPago;
                }
                registro.Info2Email = modelo.Info2Email;
                // The header subtotals from the model are written now but are overwritten by the
                // recalculation after the lines are saved. Only ComprobantevTotal and
                // ComprobantevDescuentoTotal keep the model's values.
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevSubtotal12 = modelo.ComprobantevSubtotal12;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;

                registro.Activo = true;
                registro.FechaModificacion = DateTime.Now;
                registro.UsuarioModificacion = _currentUser.Identity.Name;


                _context.SaveChanges();
                // Lines sent with a positive IdNotaCreditodDetalle are kept. Every other active
                // line of the note is soft-deleted, stamped with the editor's name and the time.
                var idsDetalle = modelo.Items.Where(x => x.IdNotaCreditodDetalle > 0).Select(c => c.IdNotaCreditodDetalle).ToList();

                //Elimina items no usados
                foreach (var item in _context.NotaCreditoDetalles.Where(x => !idsDetalle.Contains(x.IdNotaCreditoDetalle) && x.IdNotaCreditoCabecera == registro.IdNotaCreditoCabecera && x.Activo).ToList())
                {
                    item.Activo = false;
                    item.FechaEliminacion = DateTime.Now;
                    item.UsuarioEliminacion = _currentUser.Identity.Name;
                }
                _context.SaveChanges();

                foreach (var item in modelo.Items)
                {
                    // A match needs both the detail id and this note's header, so an id from
                    // another note is treated as a new line. New lines, whether id 0 or unmatched,
                    // get Total = quantity × price and a SubTotal reduced by the discount.
                    var registroDetalle = _context.NotaCreditoDetalles.FirstOrDefault(x => x.IdNotaCreditoDetalle == item.IdNotaCreditodDetalle && x.IdNotaCreditoCabecera == registro.IdNotaCreditoCabecera);
                    if (registroDetalle == null)
                    {
                        registroDetalle = new NotaCreditoDetalle();
                        //Agregar nuevos items
                        registroDetalle.IdNotaCreditoCabecera = registro.IdNotaCreditoCabecera;
                        registroDetalle.IdProducto = item.IdProducto;
                        registroDetalle.Cantidad = item.Cantidad;
                        registroDetalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                        registroDetalle.Precio = item.Precio;
                        registroDetalle.SubTotal = item.Cantidad * item.Precio;
                        registroDetalle.Total = item.Cantidad * item.Precio;
                        registroDetalle.DetalleDocumento = item.Descripcion;
                        registroDetalle.Activo = true;
                        registroDetalle.FechaCreacion = DateTime.Now;
                        registroDetalle.UsuarioCreacion = _currentUser.Identity.Name;
                        if (item.Descuento > 0)
                        {
                            decimal valorDescuento = 0;
                            // For example, quantity 4, price 5 and Descuento 10 give
                            // valorDescuento = 20 × 10 / Porciento100. SubTotal drops by that
                            // amount while Total stays at 20.
                            valorDescuento = item.Cantidad * item.Precio * item.Descuento / PorcientoHelper.Porciento100;
                            registroDetalle.ValorDescuento = valorDescuento;
                            registroDetalle.Descuento = item.Descuento;
                            registroDetalle.SubTotal = registroDetalle.SubTotal - valorDescuento;
                        }

                        _context.NotaCreditoDetalles.Add(registroDetalle);
                    }
                    else
                    {
                        registroDetalle.IdProducto = item.IdProducto;
                        // For existing lines, a zero quantity or price in the request keeps the
                        // stored value. The discount below, however, is computed from the
                        // request's own quantity and price.
                        registroDetalle.Cantidad = item.Cantidad == Decimal.Zero ? registroDetalle.Cantidad : item.Cantidad;
                        registroDetalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                        registroDetalle.Precio = item.Precio == Decimal.Zero ? registroDetalle.Precio : item.Precio;
                        registroDetalle.SubTotal = registroDetalle.Cantidad * registroDetalle.Precio;
                        registroDetalle.Total = registroDetalle.Cantidad * registroDetalle.Precio;

                        registroDetalle.DetalleDocumento = item.Descripcion;
                        registroDetalle.FechaModificacion = DateTime.Now;
                        registroDetalle.UsuarioModificacion = _currentUser.Identity.Name;
                        registroDetalle.Activo = true;
                        registroDetalle.Descuento = item.Descuento;
                        // ValorDescuento is reset first, so removing the percentage also clears
                        // the old discount amount.
                        registroDetalle.ValorDescuento = 0;
                        if (item.Descuento > 0)
                        {
                            decimal valorDescuento = 0;
                            valorDescuento = item.Cantidad * item.Precio * item.Descuento / PorcientoHelper.Porciento100;
                            registroDetalle.ValorDescuento = valorDescuento;
                            registroDetalle.Descuento = item.Descuento;
                            registroDetalle.SubTotal = registroDetalle.SubTotal - valorDescuento;
                        }
                    }
                }

                _context.SaveChanges();

                impuestosId = getIdImpuestosList();
                decimal ComprobantevIvatotal = 0;
                decimal ComprobantevSubtotal0 = 0;
                decimal ComprobantevSubtotalNoIva = 0;
                decimal ComprobantevSubtotal5 = 0;
                decimal ComprobantevSubtotal12 = 0;


                // Subtotals use each active line's Total minus ValorDescuento. Total is
                // undiscounted, so the example above contributes 20 − 2 = 18 when Porciento100
                // turns 10 into 0.10.
                foreach (var item in _context.NotaCreditoDetalles.Where(c => c.IdNotaCreditoCabecera == registro.IdNotaCreditoCabecera && c.Activo).ToList())
                {
                    Producto producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                    decimal totalDescuento = item.ValorDescuento.GetValueOrDefault();

                    if (producto.IdImpuesto == impuestosId.IdImpuestoIva12 || producto.IdImpuesto == impuestosId.IdImpuestoIva15)
                    {
                        decimal porcentajeIva = (registro.FechaEmision > this.FechaInicio15SRI ? ImpuestosServices.Iva15 : ImpuestosServices.Iva12);

                        ComprobantevIvatotal += (item.Total - totalDescuento) * porcentajeIva;
                        ComprobantevSubtotal12 += item.Total - totalDescuento;
                    }
                    else if (producto.IdImpuesto == impuestosId.IdImpuestoIva5)
                    {
                        ComprobantevIvatotal += (item.Total - totalDescuento) * ImpuestosServices.Iva5;
                        ComprobantevSubtotal5 += item.Total - totalDescuento;
                    }
                    else if (item.Producto.Impuesto.Nombre=="NO OBJETO DE IVA")
                    {
                        ComprobantevSubtotalNoIva += item.Total - totalDescuento;
                    }
                    else if (item.Producto.Impuesto.Nombre == "IVA 0%")
                    {
                        ComprobantevSubtotal0 += item.Total - totalDescuento;
                    }
                }

                registro.ComprobantevIvatotal = ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = ComprobantevSubtotal0;
                registro.ComprobantevSubtotalNoIva = ComprobantevSubtotalNoIva;
                registro.ComprobantevSubtotal12 = ComprobantevSubtotal12;
                registro.ComprobantevSubtotal = ComprobantevSubtotal0 + ComprobantevSubtotal12 + ComprobantevSubtotal5 + ComprobantevSubtotalNoIva;
                registro.ComprobantevSubSinImpuesto = ComprobantevSubtotal0 + ComprobantevSubtotal12 + ComprobantevSubtotal5;

                _context.SaveChanges();
                // The header id is copied back so the caller can reload the edited note.
                modelo.IdNotaCreditoCabecera = registro.IdNotaCreditoCabecera;
                modelo.Exitoso = true;
                transaction.Commit();
                return modelo;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Lists the active credit notes of the current user's company for the web view. Date, code
        /// and customer filters run in SQL, and the status selection runs in memory afterwards.
        /// Each note then gets its lines and its derived error entries. There is no try/catch, so
        /// exceptions reach the caller.
        /// </summary>
        public IEnumerable<NotaCreditoModel> ListarNotasCredito(DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion, string codigo, long? idPersona = null)
        {

            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            AgricolaData.Entities.UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo
            && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);


            IQueryable<AgricolaData.Entities.NotaCreditoCabecera> Cabecera = _context.NotaCreditoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            // The date range applies only when both ends are given. Emission dates are compared by
            // day, inclusive at both ends.
            if (fechaDesde != null && fechaHasta != null)
            {
                Cabecera = Cabecera.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
            }

            // A code search restarts the query from all active notes of the company with that
            // exact Secuencial, discarding the date range. The customer filter below still
            // applies. The text "Seleccione un codigo" is treated as no code.
            if (!String.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                Cabecera = _context.NotaCreditoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == codigo);
            }

            if (idPersona != null && idPersona != 0)
            {
                Cabecera = Cabecera.Where(x => x.IdPersona == idPersona);
            }

            // The projection runs in SQL and is materialized here, newest registration day first.
            // Notes registered on the same day have no defined order among themselves. DocCobrado
            // is true exactly when FechaCobrado is set.
            var listadoCabecera = Cabecera.Select(x => new NotaCreditoModel
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdNotaCreditoCabecera = x.IdNotaCreditoCabecera,
                IdEmpresa = x.IdEmpresa,
                IdEstablecimiento = x.IdEstablecimiento,
                IdPuntoVenta = x.IdPuntoVenta,
                IdPersona = x.IdPersona,
                Descripcion = x.Descripcion,
                FechaEmision = x.FechaEmision,
                DireccionMatriz = x.Empresa.Direccion,
                DireccionSucursal = x.Empresa.Direccion,
                Info1Direccion = x.Info1Direccion,
                Info2Email = x.Info2Email,
                IdFormaPago = x.IdFormaPago,
                Secuencial = x.Secuencial,
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                IdTipoDocumentoModificado = x.IdTipoDocumentoModificado,
                SecuencialDocumentoCabeceraRelacionado = x.NumDocModificado,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                FechaRegistro = x.FechaCreacion.Value,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                FechaCobro = x.FechaCobrado,
                DocCobrado = x.FechaCobrado != null,

                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            // Emitted means authorized, not annulled and not collected. Pending means unauthorized
            // or null, not annulled and not collected. Annulled and collected follow their flags.
            // An empty or unknown selection returns the full list.
            if (!String.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    case (TipoSeleccionDocumento.DocumentosEmitidos):
                        listadoCabecera = listadoCabecera.Where(x => x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false).ToList();
                        break;
                    case (TipoSeleccionDocumento.DocumentosPendientes):
                        listadoCabecera = listadoCabecera.Where(x => (x.DocAutorizado == false || x.DocAutorizado == null) && x.DocAnulado == false && x.DocCobrado == false).ToList();
                        break;
                    case (TipoSeleccionDocumento.DocumentosAnulados):
                        listadoCabecera = listadoCabecera.Where(x => x.DocAnulado == true).ToList();

                        break;
                    case (TipoSeleccionDocumento.DocumentosCobrados):
                        listadoCabecera = listadoCabecera.Where(x => x.DocCobrado == true).ToList();
                        break;
                    case (TipoSeleccionDocumento.DocumentosTotales):
                        listadoCabecera = listadoCabecera.ToList();
                        break;
                    default:
                        break;
                }
            }

            foreach (var documento in listadoCabecera)
            {
                // Runs one query per note plus one Find per line. Lines load whatever their Activo
                // value, and a line whose product isn't found is skipped.
                var itemsCabecera = _context.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == documento.IdNotaCreditoCabecera).ToList();
                foreach (var item in itemsCabecera)
                {
                    ItemDocumentNotaCreditoCabeceraModel itemF = new ItemDocumentNotaCreditoCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    if (producto != null)
                    {
                        itemF.IdNotaCreditoCabecera = item.IdNotaCreditoCabecera;
                        itemF.IdProducto = item.IdProducto.GetValueOrDefault();
                        itemF.Cantidad = item.Cantidad;

                        itemF.Precio = item.Precio;
                        itemF.Descuento = item.Descuento;
                        itemF.Subtotal = item.SubTotal;
                        itemF.Total = item.Total;
                        itemF.NombreProducto = producto.Nombre;

                        documento.Items.Add(itemF);
                    }
                }
            }

            // Fills ErroresDocumentos so that GetConteoDocumentos can count errors on this same
            // list.
            ObtenerErroresDocumentos(listadoCabecera);

            return listadoCabecera;
        }

        /// <summary>
        /// API variant of the listing. The user id comes from the caller instead of the HTTP
        /// context, and an IdTipoDocumento filter takes the place of the status selection. A code
        /// search again restarts from the company's active notes with that Secuencial, dropping the
        /// date range but keeping the type and customer filters. Exceptions reach the caller.
        /// </summary>
        public ListarDocumentosNotaCreditoGeneradosViewModel ListarNotasCreditoApi(FiltrosDocumentosElectronicosModel filtros, long IdUsuario)
        {
            ListarDocumentosNotaCreditoGeneradosViewModel documentos = new ListarDocumentosNotaCreditoGeneradosViewModel();

            AgricolaData.Entities.UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo
            && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);


            IQueryable<AgricolaData.Entities.NotaCreditoCabecera> Cabecera = _context.NotaCreditoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            if (filtros.Desde != null && filtros.Hasta != null)
            {
                Cabecera = Cabecera.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }

            if (!String.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                Cabecera = _context.NotaCreditoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }

            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0)
            {
                Cabecera = Cabecera.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
            }

            if (filtros.IdPersona != null && filtros.IdPersona != 0)
            {
                Cabecera = Cabecera.Where(x => x.IdPersona == filtros.IdPersona);
            }

            documentos.Documentos = Cabecera.Select(x => new NotaCreditoModel
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdNotaCreditoCabecera = x.IdNotaCreditoCabecera,
                IdTipoDocumento = x.IdTipoDocumento,
                IdEmpresa = x.IdEmpresa,
                IdEstablecimiento = x.IdEstablecimiento,
                IdPuntoVenta = x.IdPuntoVenta,
                IdPersona = x.IdPersona,
                Descripcion = x.Descripcion,
                FechaEmision = x.FechaEmision,
                DireccionMatriz = x.Empresa.Direccion,
                DireccionSucursal = x.Empresa.Direccion,
                Info1Direccion = x.Info1Direccion,
                Info2Email = x.Info2Email,
                IdFormaPago = x.IdFormaPago,
                Secuencial = x.Secuencial,
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                FechaRegistro = x.FechaCreacion.Value,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                FechaCobro = x.FechaCobrado,
                DocCobrado = x.FechaCobrado != null,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            foreach (var documento in documentos.Documentos)
            {
                var itemsCabecera = _context.NotaCreditoDetalles.Where(x => x.IdNotaCreditoCabecera == documento.IdNotaCreditoCabecera).ToList();
                foreach (var item in itemsCabecera)
                {
                    ItemDocumentNotaCreditoCabeceraModel itemF = new ItemDocumentNotaCreditoCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    if (producto != null)
                    {
                        itemF.IdNotaCreditoCabecera = item.IdNotaCreditoCabecera;
                        itemF.IdProducto = item.IdProducto.GetValueOrDefault();
                        itemF.Cantidad = item.Cantidad;

                        itemF.Precio = item.Precio;
                        itemF.Descuento = item.Descuento;
                        itemF.Subtotal = item.SubTotal;
                        itemF.Total = item.Total;
                        itemF.NombreProducto = producto.Nombre;

                        documento.Items.Add(itemF);
                    }
                }
            }

            ObtenerErroresDocumentos(documentos.Documentos);

            return documentos;
        }

        /// <summary>
        /// Adds at most one error per document, checked in this order: email sending,
        /// authorization, reception, RIDE, XML generation, signing. Each check needs a non-empty
        /// message and its flag explicitly false, so a null flag never counts. For example, a note
        /// with an email message and DocEnviar false reports only "Envio Correo", even if
        /// authorization also failed.
        /// </summary>
        public void ObtenerErroresDocumentos(List<NotaCreditoModel> documentos)
        {
            foreach (var doc in documentos)
            {
                ErroresDocumentosNotaCredito errorDoc = new ErroresDocumentosNotaCredito();
                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    //Errores de Envio por correo electronico
                    if (doc.DocEnviar != null && doc.DocEnviar == false)
                    {
                        errorDoc.TipoError = "Envio Correo";
                        errorDoc.Error = doc.MensajeErrorCorreoEnviado;
                        doc.ErroresDocumentos.Add(errorDoc);
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    //Errores de Autorizacion del SRI
                    if (doc.DocAutorizado != null && doc.DocAutorizado == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Autorización Documento";
                        errorDoc.Error = doc.MensajeErrorDocAutorizado;
                        doc.ErroresDocumentos.Add(errorDoc);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    //Errores de Recepcion del SRI
                    if (doc.DocRecibido != null && doc.DocRecibido == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Recepción Documento";
                        errorDoc.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(errorDoc);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {

                    //Error de Ride
                    if (doc.DocRide != null && doc.DocRide == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Error Ride";
                        errorDoc.Error = doc.MensajeErrorDocRide;
                        doc.ErroresDocumentos.Add(errorDoc);
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    //Error de generacion de Xml
                    if (doc.DocXmlGenerado != null && doc.DocXmlGenerado == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Error generación XML";
                        errorDoc.Error = doc.MensajeErrorDocXmlGenerado;
                        doc.ErroresDocumentos.Add(errorDoc);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    //Error firma de XML
                    if (doc.DocFirmado != null && doc.DocFirmado == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Error firma documento";
                        errorDoc.Error = doc.MensajeErrorocFirmado;
                        doc.ErroresDocumentos.Add(errorDoc);
                    }
                }
            }
        }

        /// <summary>
        /// Single-document version that collects every matching error instead of only the first.
        /// Apart from reception, each check is skipped when DocAutorizado is true. Entries are
        /// appended to doc.ErroresDocumentos, so calling it twice on the same model duplicates
        /// them. A null doc returns null.
        /// </summary>
        public List<ErroresDocumentosNotaCredito> ObtenerErroresDocumento(NotaCreditoModel doc)
        {
            if (doc != null)
            {
                ErroresDocumentosNotaCredito errorDoc = new ErroresDocumentosNotaCredito();
                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    //Errores de Envio por correo electronico
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocEnviar != null && doc.DocEnviar == false)
                        {
                            errorDoc.TipoError = "Envio Correo";
                            errorDoc.Error = doc.MensajeErrorCorreoEnviado;
                            doc.ErroresDocumentos.Add(errorDoc);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    //Errores de Autorizacion del SRI
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocAutorizado != null && doc.DocAutorizado == false)
                        {
                            errorDoc = new ErroresDocumentosNotaCredito();
                            errorDoc.TipoError = "Autorización Documento";
                            errorDoc.Error = doc.MensajeErrorDocAutorizado;
                            doc.ErroresDocumentos.Add(errorDoc);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    //Errores de Recepcion del SRI
                    if (doc.DocRecibido != null && doc.DocRecibido == false)
                    {
                        errorDoc = new ErroresDocumentosNotaCredito();
                        errorDoc.TipoError = "Recepción Documento";
                        errorDoc.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(errorDoc);
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {

                    //Error de Ride
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocRide != null && doc.DocRide == false)
                        {
                            errorDoc = new ErroresDocumentosNotaCredito();
                            errorDoc.TipoError = "Error Ride";
                            errorDoc.Error = doc.MensajeErrorDocRide;
                            doc.ErroresDocumentos.Add(errorDoc);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    //Error de generacion de Xml
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocXmlGenerado != null && doc.DocXmlGenerado == false)
                        {
                            errorDoc = new ErroresDocumentosNotaCredito();
                            errorDoc.TipoError = "Error generación XML";
                            errorDoc.Error = doc.MensajeErrorDocXmlGenerado;
                            doc.ErroresDocumentos.Add(errorDoc);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    //Error firma de XML
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocFirmado != null && doc.DocFirmado == false)
                        {
                            errorDoc = new ErroresDocumentosNotaCredito();
                            errorDoc.TipoError = "Error firma documento";
                            errorDoc.Error = doc.MensajeErrorocFirmado;
                            doc.ErroresDocumentos.Add(errorDoc);
                        }
                    }
                }
            }
            return doc?.ErroresDocumentos;
        }

        /// <summary>
        /// Counts by status over models already listed, so ErroresDocumentos must be filled first.
        /// The groups can overlap: an annulled, unauthorized note with errors counts both as
        /// annulled and as erroneous. Collected counts only authorized notes.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<NotaCreditoModel> listaDocumentos)
        {
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = listaDocumentos
                    .Where(x => x.DocAutorizado.GetValueOrDefault() == true && x.DocAnulado == false && x.DocCobrado == false).Count(),

                NumDocsNoEnviados = listaDocumentos.Where(x => (x.DocAutorizado.HasValue && x.DocAutorizado.Value == false || x.DocAutorizado == null) && x.DocAnulado == false && !x.ErroresDocumentos.Any()).Count(),
                NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado == true).Count(),

                NumDocsCobrados = listaDocumentos
                    .Where(x => x.DocCobrado == true && x.DocAutorizado.GetValueOrDefault() == true).Count(),

                NumDocsErrores = listaDocumentos
                    .Where(x => x.DocAutorizado.GetValueOrDefault() == false && x.ErroresDocumentos.Any()).Count()
            };
        }
    }
}
