/*
 * Creates, edits, reads, lists, annuls and marks as collected purchase-settlement documents, each
 * stored as a DocumentoCabeceraLiquidacion header with DocumentoDetalleLiquidacion lines, and
 * computes their per-item and per-document tax figures. Every method works through the one Entity
 * Framework context and the user principal captured at construction, so entities loaded by one
 * call stay tracked for the next. Creation saves the header, advances the matching
 * SecuenciaDocumento counter, saves the lines, then recomputes header subtotals from the stored
 * lines. Listing methods project headers to models, attach lines and run ObtenerErroresDocumentos,
 * whose ErroresDocumentos lists GetConteoDocumentos relies on when counting groups.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using System.Web.UI.WebControls;
using AgricolaData.Entities;
using Jalvotec.Logic.General;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using NLog;
using Formatting = System.Xml.Formatting;




namespace Jalvotec.Logic
{
    /// <summary>
    /// Holds a single context and one captured principal for its whole lifetime; every query,
    /// SaveChanges and transaction below goes through that context, and the impuestos field is
    /// rewritten by each tax calculation.
    /// </summary>
    public class DocumentosLiquidacionesClient
    {
        /// <summary>
        /// Named logger "AppDomainLog"; catch blocks log through it, some with the stack trace and
        /// some with the message only.
        /// </summary>
        private NLog.Logger _logger;

        /// <summary>
        /// Created by the constructor and shared by every method. The annul, collect and edit
        /// methods open their transactions on its Database; the other methods open none, so each of
        /// their SaveChanges calls is committed on its own.
        /// </summary>
        private readonly ApoloData.Context _context;
        /// <summary>
        /// Taken from HttpContext.Current.User once at construction. Its GetUserId&lt;long&gt;()
        /// selects the company in the non-Api methods, and its Identity.Name fills audit columns,
        /// including in the Api variants that otherwise use their idUsuario argument.
        /// </summary>
        private readonly IPrincipal _currentUser;
        private CatalogosClient catalogosClient;

        /// <summary>
        /// Cut-over for the IVA label only: emission or request dates whose Date part is on or
        /// after it are labelled 15%, earlier ones 12%. Amounts take their rates from the tax
        /// records, not from this field.
        /// </summary>
        private DateTime FechaInicio15SRI = new DateTime(2024, 04, 01);


        /// <summary>
        /// Tax id set reloaded from listaImpuestos by CalcularSubtotalProducto and EditarDocumento
        /// before they compare product or dated tax ids against it, so it always holds what the
        /// last such call loaded.
        /// </summary>
        private Jalvotec.Logic.Services.ImpuestosId impuestos;

        private readonly Jalvotec.Logic.Services.ImpuestosServices listaImpuestos;


        /// <summary>
        /// Requires a current HTTP request: HttpContext.Current is dereferenced, so constructing
        /// outside one throws NullReferenceException before the other fields are set.
        /// </summary>
        public DocumentosLiquidacionesClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
            listaImpuestos = new Jalvotec.Logic.Services.ImpuestosServices();
            catalogosClient = new CatalogosClient();
        }

        /// <summary>
        /// Returns the tax id set straight from the service without caching it; EditarDocumento
        /// stores the result in impuestos before using it.
        /// </summary>
        public ImpuestosId getIdImpuestosList()
        {
            return listaImpuestos.getIdImpuestos();
        }


        /// <summary>
        /// Creates a settlement from the model in four saves: header, sequence increment, lines,
        /// then recomputed header totals. The company comes from the current user's first active
        /// UsuariosxEmpresas link. Validation failures and exceptions come back on the same model
        /// with Exitoso false and a Mensaje; success returns it with the new header id.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel CrearDocumento(DocumentoElectronicoLiquidacionModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The first active link decides which company the document is filed under; with no
                // link, usuarioEmpresa is null and reading its IdEmpresa in the company query
                // throws, which ends in the catch block.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // A null model gets null back rather than an error model.
                if (modelo == null)
                {
                    return null;
                }

                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                // The document type is found by its exact Nombre text together with DocumentoSri,
                // so renaming that catalogue row leaves TipoDocumento null and the sequence lookup
                // below throws.
                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Liquidación de compra de bienes o servicios" && c.DocumentoSri == true);
                // Every new line gets the catalogue unit named "Unidad", whatever the product's
                // own unit is; EditarDocumento takes the product's unit instead.
                UnidadMedida unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                // The establishment must be active and belong to the user's company; an id from
                // another company is reported as not registered.
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }
                // Unlike the establishment query, the point of sale lookup has no Activo filter.
                var puntoEmision = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
                // Counters are kept per company, document type, establishment and point of sale;
                // the active row matching all four supplies this document's number.
                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c =>
                    c.Activo &&
                    c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento &&
                    c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoEmision.IdPuntoVenta);


                if (puntoEmision == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (secuencia == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                // The header starts with every status flag false. FechaVencimiento copies
                // FechaEmision and both address fields receive the company's Direccion.
                DocumentoCabeceraLiquidacion registro = new DocumentoCabeceraLiquidacion();
                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocumento = modelo.NumDocumento;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.DiasCredito = modelo.DiasCredito;
                registro.CodVendedor = modelo.CodVendedor;
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                // Ids are copied only when positive, so a zero IdPersona or IdFormaPago leaves the
                // header field at its default. When IdPersona is positive but no active person has
                // it, persona is null and the assignment throws.
                if (Empresa != null && Empresa.IdEmpresa > 0)
                    registro.IdEmpresa = Empresa.IdEmpresa;
                if (TipoDocumento.IdTipoDocumento > 0)
                    registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    registro.IdPersona = persona.IdPersona;
                if (modelo.IdFormaPago > 0)
                    registro.IdFormaPago = modelo.IdFormaPago;
                if (establecimiento.IdEstablecimiento > 0)
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoEmision != null && puntoEmision.IdPuntoVenta > 0)
                    registro.IdPuntoVenta = puntoEmision.IdPuntoVenta;
                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // Builds the printed number from the two codes and the counter padded to nine
                // digits: codes "001" and "002" with SecuenciaDocumento 45 give
                // "001-002-000000045". The counter is read before it is advanced, so this document
                // takes the current value.
                registro.Secuencial = establecimiento.Codigo + "-" + puntoEmision.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                // Model totals are stored provisionally; the tax loop below overwrites the IVA and
                // subtotal fields and replaces ComprobantevTotal when it differs from the
                // recomputed sum.
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;
                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                // The header is audited as "SYSTEM" while each line below records the user's
                // Identity.Name.
                registro.UsuarioCreacion = "SYSTEM";
                _context.DocumentoCabeceraLiquidaciones.Add(registro);
                // This first save assigns IdDocumentoCabeceraLiquidacion, which the sequence step
                // and every line need.
                _context.SaveChanges();
                if (registro.IdDocumentoCabeceraLiquidacion > 0L)
                {
                    // Advanced only once the header exists and saved on its own; no transaction
                    // wraps these saves, so a later failure leaves the header and the new counter
                    // value stored.
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;

                    _context.SaveChanges();
                }

                // A null Items list throws here and is reported through the catch block.
                foreach (var item in modelo.Items)
                {
                    DocumentoDetalleLiquidacion detalle = new DocumentoDetalleLiquidacion();
                    detalle.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                    detalle.IdProducto = item.IdProducto;
                    detalle.Cantidad = item.Cantidad;
                    detalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                    detalle.Precio = item.Precio;
                    // SubTotal and Total both hold the gross Cantidad * Precio; the discount is
                    // kept apart in ValorDescuento and subtracted only when totals are computed.
                    detalle.SubTotal = item.Cantidad * item.Precio;
                    detalle.Total = item.Cantidad * item.Precio;
                    detalle.DetalleDocumento = item.Descripcion;
                    detalle.Activo = true;
                    detalle.FechaCreacion = DateTime.Now;
                    detalle.UsuarioCreacion = _currentUser.Identity.Name;
                    // The header percentage applies to every line: Cantidad 2, Precio 10 and
                    // PorcentajeDescuento 5 give ValorDescuento 1.00 and Descuento 5. With no or
                    // zero percentage, ValorDescuento stays null.
                    if (registro.PorcentajeDescuento > 0M)
                    {
                        decimal calcularDescuento = item.Cantidad * item.Precio;

                        detalle.ValorDescuento = calcularDescuento * registro.PorcentajeDescuento / 100;
                        detalle.Descuento = registro.PorcentajeDescuento.GetValueOrDefault();
                    }
                    _context.DocumentoDetalleLiquidaciones.Add(detalle);
                }
                // All lines are saved together so the query below reads them back with their ids.
                _context.SaveChanges();
                decimal subtotalIva12 = 0;
                decimal ivaTotal = 0;
                decimal subtotalIvaCero = 0;
                decimal subtotalNoIva = 0;



                // Tax rows are found by name, and the two IVA rows without the Activo filter. If
                // the IVA 12% or IVA 15% row is missing, reading its IdImpuesto in the loop
                // throws.
                var impuestoCero = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                var impuestoNoObjetoIva = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "NO OBJETO DE IVA");
                var impuestoIva15 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 15%");
                var impuestoIva12 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 12%");
                // Lines are reread from the database, so the totals reflect what was stored rather
                // than the request items.
                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(c => c.IdDocumentoCabeceraLiquidacion == registro.IdDocumentoCabeceraLiquidacion).ToList())
                {
                    var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                    // The dated tax is the first active ImpuestoByDates row for the product whose
                    // FechaInicio to FechaFin range, compared by day, contains FechaEmision. With
                    // no such row impuestoItem is null and the line can only count through the
                    // product tax checks below.
                    var impuestoItem = _context.ImpuestoByDates.FirstOrDefault(x =>
                        x.Activo &&
                        x.IdProducto == item.IdProducto &&
                        DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision) &&
                        DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

                    // Turns a null discount into 0 on the tracked line; the final SaveChanges
                    // writes that 0 back.
                    item.ValorDescuento = item.ValorDescuento.GetValueOrDefault();

                    // Lines whose dated tax is the 12% or 15% row add to the taxed subtotal and
                    // the IVA total. Example: SubTotal 20, ValorDescuento 1 and Tarifa 15 add 19
                    // to subtotalIva12 and 2.85 to ivaTotal.
                    if ((impuestoItem?.IdImpuesto == impuestoIva12.IdImpuesto) ||
                        (impuestoItem?.IdImpuesto == impuestoIva15.IdImpuesto))
                    {
                        // The ?? applies after the subtraction, so the whole difference falls back
                        // to 0 only when SubTotal is null.
                        subtotalIva12 = subtotalIva12 + (item.SubTotal - item.ValorDescuento ?? 0M);
                        ivaTotal = ivaTotal + (item.SubTotal - item.ValorDescuento.GetValueOrDefault()) * impuestoItem.Tarifa.GetValueOrDefault() / 100;
                    }
                    // The zero-rate and non-object buckets use the product's own IdImpuesto, not
                    // the dated record; a line matching none of the three checks adds to no bucket
                    // and therefore to no total.
                    if (producto?.IdImpuesto == impuestoCero.IdImpuesto)
                    {
                        subtotalIvaCero = subtotalIvaCero + (item.SubTotal - item.ValorDescuento.GetValueOrDefault());
                    }
                    if (producto?.IdImpuesto == impuestoNoObjetoIva.IdImpuesto)
                    {
                        subtotalNoIva = subtotalNoIva + (item.SubTotal - item.ValorDescuento.GetValueOrDefault());
                    }
                }

                // Subtotal and SubSinImpuesto both receive the sum of the three buckets, which are
                // already net of line discounts.
                registro.ComprobantevIvatotal = ivaTotal;
                registro.ComprobantevSubtotal0 = subtotalIvaCero;
                registro.ComprobantevSubtotalNoIva = subtotalNoIva;
                registro.ComprobantevSubtotal12 = subtotalIva12;
                registro.ComprobantevSubtotal = subtotalIvaCero + subtotalIva12 + subtotalNoIva;
                registro.ComprobantevSubSinImpuesto = subtotalIvaCero + subtotalIva12 + subtotalNoIva;
                // The total is the three buckets plus IVA and replaces the model total only when
                // they differ: with the example line alone, 19 + 2.85 = 21.85 overwrites whatever
                // the model sent.
                var totalSubtotal = subtotalIvaCero + subtotalIva12 + subtotalNoIva + registro.ComprobantevIvatotal;
                if (modelo.ComprobantevTotal != totalSubtotal)
                {
                    registro.ComprobantevTotal = totalSubtotal;
                }
                _context.SaveChanges();
                modelo.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                modelo.Exitoso = true;
                return modelo;
            }
            catch (Exception e)
            {
                // Logs message and stack trace and reports the exception message on the model;
                // saves made before the failure are not undone.
                _logger.Error("LiquidacionesClient - CrearDocumento: " + e.Message + " ST: " + e.StackTrace);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                return modelo;
            }
        }

        /// <summary>
        /// Api variant of CrearDocumento: the company comes from the idUsuario argument,
        /// ComprobantevTotal and ComprobantevDescuentoTotal come from CalcularTotalesItems over the
        /// request items, and the IVA split uses each product's current Impuesto instead of the
        /// dated tax records. It has no non-object bucket, so such lines fall into the zero-rate
        /// subtotal.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel CrearDocumentoApi(DocumentoElectronicoLiquidacionModel modelo, long idUsuario)
        {
            // Tariff value compared with the product tax's Tarifa; a tariff equal to it, or a tax
            // named "IVA 15%", marks the line as taxed.
            int TEMPORAL_COD_IVA = 12;
            try
            {
                // The first active link of the given user picks the company, independently of the
                // request principal.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                if (modelo == null)
                {
                    return null;
                }

                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Liquidación de compra de bienes o servicios" && c.DocumentoSri == true);
                UnidadMedida unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                var puntoEmision = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
                var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c =>
                    c.Activo &&
                    c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento &&
                    c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoEmision.IdPuntoVenta);


                if (establecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }
                if (puntoEmision == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (secuencia == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                DocumentoCabeceraLiquidacion registro = new DocumentoCabeceraLiquidacion();
                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocumento = modelo.NumDocumento;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.DiasCredito = modelo.DiasCredito;
                registro.CodVendedor = modelo.CodVendedor;
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                if (Empresa != null && Empresa.IdEmpresa > 0)
                    registro.IdEmpresa = Empresa.IdEmpresa;
                if (TipoDocumento.IdTipoDocumento > 0)
                    registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    registro.IdPersona = persona.IdPersona;
                if (modelo.IdFormaPago > 0)
                    registro.IdFormaPago = modelo.IdFormaPago;
                if (establecimiento.IdEstablecimiento > 0)
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoEmision != null && puntoEmision.IdPuntoVenta > 0)
                    registro.IdPuntoVenta = puntoEmision.IdPuntoVenta;
                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;
                // Same nine-digit padded format as CrearDocumento, read before the counter is
                // advanced.
                registro.Secuencial = establecimiento.Codigo + "-" + puntoEmision.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;
                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                registro.UsuarioCreacion = "SYSTEM";
                _context.DocumentoCabeceraLiquidaciones.Add(registro);
                _context.SaveChanges();
                if (registro.IdDocumentoCabeceraLiquidacion > 0L)
                {
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;

                    _context.SaveChanges();
                }

                // Same gross SubTotal and Total and the same header-percentage discount as in
                // CrearDocumento.
                foreach (var item in modelo.Items)
                {
                    DocumentoDetalleLiquidacion detalle = new DocumentoDetalleLiquidacion();
                    detalle.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                    detalle.IdProducto = item.IdProducto;
                    detalle.Cantidad = item.Cantidad;
                    detalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                    detalle.Precio = item.Precio;
                    detalle.SubTotal = item.Cantidad * item.Precio;
                    detalle.Total = item.Cantidad * item.Precio;
                    detalle.DetalleDocumento = item.Descripcion;
                    detalle.Activo = true;
                    detalle.FechaCreacion = DateTime.Now;
                    // The audit name comes from the request principal, not from idUsuario.
                    detalle.UsuarioCreacion = _currentUser.Identity.Name;

                    if (registro.PorcentajeDescuento > 0M)
                    {
                        decimal calcularDescuento = item.Cantidad * item.Precio;

                        detalle.ValorDescuento = calcularDescuento * registro.PorcentajeDescuento / 100;
                        detalle.Descuento = registro.PorcentajeDescuento.GetValueOrDefault();
                    }
                    _context.DocumentoDetalleLiquidaciones.Add(detalle);
                }
                _context.SaveChanges();



                //Calcular totales
                var calcularTotales = CalcularTotalesItems(modelo.Items, Empresa.IdEmpresa);
                // CalcularTotalesItems reads each request item's ValorDescuento as its discount
                // percentage, so these two header fields come from the request items, not from the
                // lines just saved; if it fails it returns a response with Exitoso false whose
                // totals are not filled.
                registro.ComprobantevTotal = calcularTotales.TotalDocumentoElectronico;
                registro.ComprobantevDescuentoTotal = calcularTotales.TotalDescuento;
                decimal ivaTotal = 0;
                decimal subtotalImpuestoCero = 0;
                decimal subtotalIva12 = 0;

                // Reads back the saved lines, with one product query per line.
                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(c => c.IdDocumentoCabeceraLiquidacion == registro.IdDocumentoCabeceraLiquidacion).ToList())
                {
                    var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                    // The branch depends only on the header percentage: with one, each line's
                    // ValorDescuento is subtracted; without, Total is used as it is.
                    if (registro.PorcentajeDescuento > 0)
                    {
                        if (producto != null)
                        {
                            if (producto.Impuesto?.Tarifa > 0)
                            {
                                // IVA uses the product's tariff through the Producto navigation.
                                // Example: Total 20, ValorDescuento 1 and Tarifa 12 add 2.28.
                                ivaTotal = ivaTotal + ((item.Total - item.ValorDescuento) * item.Producto.Impuesto.Tarifa).GetValueOrDefault() / 100;
                            }
                        }
                        // A tariff of 12 or a tax named "IVA 15%" puts the net amount in the taxed
                        // subtotal; everything else, including lines without a product, goes to
                        // the zero-rate subtotal.
                        if (producto?.Impuesto?.Tarifa == TEMPORAL_COD_IVA || producto?.Impuesto?.Nombre == "IVA 15%")
                        {
                            // If the difference is null, 0 is added.
                            subtotalIva12 += (item.Total - item.ValorDescuento) ?? 0M;
                        }
                        else
                        {
                            subtotalImpuestoCero = subtotalImpuestoCero + (item.Total - item.ValorDescuento.GetValueOrDefault());
                        }
                    }
                    else
                    {
                        if (producto != null)
                        {
                            if (producto.Impuesto?.Tarifa > 0)
                            {
                                ivaTotal = ivaTotal + (item.Total * item.Producto.Impuesto.Tarifa).GetValueOrDefault() / 100;
                            }
                        }
                        if (producto?.Impuesto?.Tarifa == TEMPORAL_COD_IVA || producto?.Impuesto?.Nombre == "IVA 15%")
                        {
                            subtotalIva12 += item.Total;
                        }
                        else
                        {
                            subtotalImpuestoCero = subtotalImpuestoCero + (item.Total);
                        }
                    }
                }

                // Unlike CrearDocumento, ComprobantevSubtotalNoIva is left unset and
                // ComprobantevTotal keeps the value from CalcularTotalesItems rather than a sum of
                // these buckets.
                registro.ComprobantevIvatotal = ivaTotal;
                registro.ComprobantevSubtotal0 = subtotalImpuestoCero;
                registro.ComprobantevSubtotal12 = subtotalIva12;
                registro.ComprobantevSubtotal = subtotalImpuestoCero + subtotalIva12;
                registro.ComprobantevSubSinImpuesto = subtotalImpuestoCero + subtotalIva12;
                _context.SaveChanges();
                modelo.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                modelo.Exitoso = true;
                return modelo;
            }
            catch (Exception e)
            {
                // Logs only the message; the saves before the failure stay stored.
                _logger.Error(e.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                return modelo;
            }
        }

        /// <summary>
        /// Loads a header by id into the model used for display or editing, with its active lines
        /// and the IVA label for its emission date. Failures are logged with the stack trace and
        /// rethrown to the caller.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel GetDatosDocumentElectronico(long idDocumentoCabecera)
        {
            try
            {
                DocumentoElectronicoLiquidacionModel modelo = new DocumentoElectronicoLiquidacionModel();
                // Find returns null for an unknown id; the following lookups then dereference it
                // and the exception reaches the catch block.
                var docCabecera = _context.DocumentoCabeceraLiquidaciones.Find(idDocumentoCabecera);

                var idUsuario = _currentUser.Identity.GetUserId<long>();
                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);

                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa);
                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento);
                Establecimiento establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                UnidadMedida unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                modelo.IdDocumentoCabeceraLiquidacion = idDocumentoCabecera;
                modelo.IdTipoDocumento = docCabecera.IdTipoDocumento;
                modelo.IdEmpresa = docCabecera.IdEmpresa;
                modelo.IdEstablecimiento = docCabecera.IdEstablecimiento;
                modelo.IdPuntoVenta = docCabecera.IdPuntoVenta;
                modelo.FechaEmision = docCabecera.FechaEmision;
                // Without an active person the model keeps its default IdPersona and NombrePersona
                // instead of failing.
                if (persona != null)
                {
                    modelo.IdPersona = persona.IdPersona;
                    // The display name is the Ruc and RazonSocial joined by a space.
                    modelo.NombrePersona = persona.Ruc + " " + persona.RazonSocial;
                }

                modelo.Descripcion = docCabecera.Descripcion;
                modelo.FechaEmision = docCabecera.FechaEmision;
                modelo.DireccionMatriz = Empresa.Direccion;
                modelo.DireccionSucursal = Empresa.Direccion;
                modelo.Info1Direccion = docCabecera.Info1Direccion;
                modelo.Info2Email = docCabecera.Info2Email;
                modelo.IdFormaPago = docCabecera.IdFormaPago;
                modelo.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                modelo.Secuencial = docCabecera.Secuencial;
                modelo.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                modelo.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                modelo.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                modelo.ComprobantevSubtotal12 = docCabecera.ComprobantevSubtotal12.GetValueOrDefault();
                modelo.ComprobantevTotal = docCabecera.ComprobantevTotal;
                modelo.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;
                modelo.ComprobantevSubtotalNoIva = docCabecera.ComprobantevSubtotalNoIva;
                modelo.ComprobantevSubSinImpuesto = docCabecera.ComprobantevSubSinImpuesto.GetValueOrDefault();
                modelo.Secuencial = docCabecera.Secuencial;
                modelo.DiasCredito = docCabecera.DiasCredito;
                // Companies without NumDecimales get 2.
                modelo.NumeroDecimales = Empresa.NumDecimales.GetValueOrDefault(2);
                // Reads the header's TipoDocumento navigation, not the TipoDocumento queried
                // above.
                modelo.NombreTipoDocumento = docCabecera.TipoDocumento.Nombre;
                modelo.CodVendedor = docCabecera.CodVendedor;
                modelo.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                modelo.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                modelo.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                modelo.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                modelo.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                modelo.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                modelo.DocAnulado = docCabecera.DocAnulado;
                modelo.DocFirmado = docCabecera.DocFirmado;
                modelo.DocAutorizado = docCabecera.DocAutorizado;
                modelo.DocEnviar = docCabecera.DocEnviar;
                modelo.DocFirmado = docCabecera.DocFirmado;
                modelo.DocRecibido = docCabecera.DocRecibido;
                modelo.DocRide = docCabecera.DocRide;
                modelo.DocXmlGenerado = docCabecera.DocXmlGenerado;

                // Only active lines are returned, so lines deactivated by EditarDocumento do not
                // reappear.
                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(x => x.IdDocumentoCabeceraLiquidacion == docCabecera.IdDocumentoCabeceraLiquidacion && x.Activo).ToList())
                {
                    ItemDocumentoCabeceraLiquidacionModel detalle = new ItemDocumentoCabeceraLiquidacionModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    detalle.IdDocumentoCabeceraLiquidacion = item.IdDocumentoCabeceraLiquidacion;
                    detalle.IdDocumentoDetalleLiquidacion = item.IdDocumentoDetalleLiquidacion;
                    detalle.IdProducto = item.IdProducto.GetValueOrDefault();
                    detalle.Cantidad = item.Cantidad;
                    detalle.Precio = item.Precio;
                    detalle.Descuento = item.Descuento;
                    detalle.Subtotal = item.SubTotal;
                    detalle.Total = item.Total;
                    // Lines whose product no longer exists keep their stored DetalleDocumento text
                    // and report no manual price.
                    detalle.NombreProducto = producto?.Nombre ?? item.DetalleDocumento;
                    detalle.TienePrecioManual = producto?.PrecioManual ?? false;
                    modelo.Items.Add(detalle);
                }
                // Label only: compares the Date part of FechaEmision with FechaInicio15SRI.
                modelo.PorcentajeIVA = docCabecera.FechaEmision.Date >= FechaInicio15SRI ? "15%" : "12%";
                return modelo;
            }
            catch (Exception e)
            {
                _logger.Error("DocumentoLiquidacionesCliente - GetDatosDocumentElectronico: " + e.Message + " ST: " + e.StackTrace);
                // Rethrows the same exception object to the caller after logging.
                throw e;
            }
        }

        /// <summary>
        /// Same header-to-model mapping for the billing-order view, adding a NumDocumento guess and
        /// using the company's RazonSocial as NombrePersona. It needs an active person, since
        /// persona is dereferenced, and on any failure it logs and returns an empty model instead
        /// of throwing.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel GetDatosDocumentOrdenFacturacion(long idDocumentoCabecera)
        {
            try
            {
                DocumentoElectronicoLiquidacionModel modelo = new DocumentoElectronicoLiquidacionModel();
                var docCabecera = _context.DocumentoCabeceraLiquidaciones.Find(idDocumentoCabecera);

                var idUsuario = _currentUser.Identity.GetUserId<long>();
                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);

                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa);
                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == docCabecera.IdTipoDocumento);
                Establecimiento establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == docCabecera.IdEstablecimiento);
                UnidadMedida unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");


                // The fallback number is the count of active headers plus one, so 40 active
                // headers give 41. It is replaced only when Secuencial parses as an int, which a
                // hyphenated value such as "001-002-000000045" does not.
                int proximoSecuencial = _context.DocumentoCabeceraLiquidaciones.Count(x => x.Activo) + 1;
                proximoSecuencial = int.TryParse(docCabecera.Secuencial, out int secuencialDocumento) ? secuencialDocumento : proximoSecuencial;
                modelo.IdDocumentoCabeceraLiquidacion = idDocumentoCabecera;
                modelo.IdTipoDocumento = docCabecera.IdTipoDocumento;
                modelo.IdEmpresa = docCabecera.IdEmpresa;
                modelo.IdEstablecimiento = docCabecera.IdEstablecimiento;
                modelo.IdPuntoVenta = docCabecera.IdPuntoVenta;
                modelo.FechaEmision = docCabecera.FechaEmision;
                modelo.IdPersona = persona.IdPersona;
                modelo.Descripcion = docCabecera.Descripcion;
                modelo.FechaEmision = docCabecera.FechaEmision;
                modelo.DireccionMatriz = Empresa.Direccion;
                modelo.DireccionSucursal = Empresa.Direccion;
                modelo.Info1Direccion = docCabecera.Info1Direccion;
                modelo.Info2Email = docCabecera.Info2Email;
                modelo.IdFormaPago = docCabecera.IdFormaPago;
                modelo.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                modelo.Secuencial = docCabecera.Secuencial;
                modelo.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                modelo.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                modelo.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                modelo.ComprobantevTotal = docCabecera.ComprobantevTotal;
                modelo.Secuencial = docCabecera.Secuencial;
                modelo.NumDocumento = proximoSecuencial;
                modelo.DiasCredito = docCabecera.DiasCredito;
                modelo.NombrePersona = persona.Ruc + " " + persona.RazonSocial;
                modelo.NumeroDecimales = Empresa.NumDecimales.GetValueOrDefault(2);
                // Replaces the person's name set just above, so NombrePersona ends up as the
                // company's RazonSocial.
                modelo.NombrePersona = Empresa.RazonSocial;
                modelo.NombreTipoDocumento = docCabecera.TipoDocumento.Nombre;
                modelo.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                modelo.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                modelo.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                modelo.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                modelo.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                modelo.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                modelo.DocAnulado = docCabecera.DocAnulado;
                modelo.DocFirmado = docCabecera.DocFirmado;
                modelo.DocAutorizado = docCabecera.DocAutorizado;
                modelo.DocEnviar = docCabecera.DocEnviar;
                modelo.DocFirmado = docCabecera.DocFirmado;
                modelo.DocRecibido = docCabecera.DocRecibido;
                modelo.DocRide = docCabecera.DocRide;
                modelo.DocXmlGenerado = docCabecera.DocXmlGenerado;

                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(x => x.IdDocumentoCabeceraLiquidacion == docCabecera.IdDocumentoCabeceraLiquidacion && x.Activo).ToList())
                {
                    ItemDocumentoCabeceraLiquidacionModel detalle = new ItemDocumentoCabeceraLiquidacionModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    detalle.IdDocumentoCabeceraLiquidacion = item.IdDocumentoCabeceraLiquidacion;
                    // Convert.ToInt32 rounds decimal quantities to the nearest integer with ties
                    // to even: 2.5 becomes 2 and 3.5 becomes 4.
                    detalle.Cantidad = Convert.ToInt32(item.Cantidad);
                    detalle.Precio = item.Precio;
                    detalle.Descuento = item.Descuento;
                    detalle.Subtotal = item.SubTotal;
                    detalle.Total = item.Total;
                    // The name comes from the stored DetalleDocumento text only.
                    detalle.NombreProducto = item.DetalleDocumento;
                    modelo.Items.Add(detalle);
                }
                modelo.PorcentajeIVA = docCabecera.FechaEmision.Date >= FechaInicio15SRI ? "15%" : "12%";
                return modelo;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                // The empty model signals failure; no Exitoso or Mensaje is set on it here.
                return new DocumentoElectronicoLiquidacionModel();
            }
        }

        /// <summary>
        /// Wraps the current user's id in a ModeloBaseRespuesta; the other fields stay at their
        /// defaults.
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
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = e.Message };
            }
        }

        /// <summary>
        /// Marks one header annulled with date and user inside a transaction; its lines are
        /// untouched. An unknown id makes Find return null, the first assignment throws, and the
        /// transaction is rolled back with a generic support message.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentoElectronicos(long id)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                var documentoCabecera = _context.DocumentoCabeceraLiquidaciones.Find(id);
                documentoCabecera.DocAnulado = true;
                documentoCabecera.FechaAnulacion = DateTime.Now;
                documentoCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                documentoCabecera.FechaModificacion = DateTime.Now;
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta() { Exitoso = true };
            }
            catch (Exception e)
            {
                transaction.Rollback();
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }

        /// <summary>
        /// Batch annul: headers whose id is in ids are marked in one save and commit; ids with no
        /// header are ignored and an empty array commits nothing. Success returns a response with
        /// no fields set, so Exitoso is whatever ModeloBaseRespuesta defaults to.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // Entity Framework turns ids.Contains into an IN condition, so every matching
                // header loads in one query.
                foreach (var documentoCabecera in _context.DocumentoCabeceraLiquidaciones.Where(x=> ids.Contains(x.IdDocumentoCabeceraLiquidacion)).ToList())
                {
                    documentoCabecera.DocAnulado = true;
                    documentoCabecera.FechaAnulacion = DateTime.Now;
                    documentoCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                    documentoCabecera.FechaModificacion = DateTime.Now;
                }
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta() { };
            }
            catch (Exception e)
            {
                transaction.Rollback();
                _logger.Error(e.Message);
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }

        /// <summary>
        /// Lists the user company's active settlements with optional filters, narrows them by
        /// tipoSeleccion, attaches lines and fills error lists. The database filters run first; the
        /// group filter runs in memory after the projection.
        /// </summary>
        public IEnumerable<DocumentoElectronicoLiquidacionModel> ListarDocumentosElectronicos(DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion, string codigo, long? idTipoDocumento = null, long? idPersona = null)
        {
            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            // The current user's first active link gives the company; only its documents are
            // listed.
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);
            IQueryable<DocumentoCabeceraLiquidacion> listaDocumentos = _context.DocumentoCabeceraLiquidaciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);
            // The date range applies only when both ends are given and compares by calendar day,
            // so midnight bounds on the same day return that whole day.
            if (fechaDesde != null && fechaHasta != null)
            {
                listaDocumentos = listaDocumentos.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
            }
            // A code rebuilds the query from all active company headers with that exact
            // Secuencial, discarding the date filter above; the type and person filters below
            // still apply. The placeholder text "Seleccione un codigo" counts as no code.
            if (!String.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                listaDocumentos = _context.DocumentoCabeceraLiquidaciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == codigo);
            }
            // Null or 0 means no type filter; the person filter below follows the same rule.
            if (idTipoDocumento != null)
            {
                if (idTipoDocumento != 0)
                {
                    listaDocumentos = listaDocumentos.Where(x => x.IdTipoDocumento == idTipoDocumento);
                }
            }
            if (idPersona != null)
            {
                if (idPersona != 0)
                {
                    listaDocumentos = listaDocumentos.Where(x => x.IdPersona == idPersona);
                }
            }

            // The projection runs in the database; rows are ordered by creation day only, so the
            // order within one day is not fixed.
            List<DocumentoElectronicoLiquidacionModel> docs = listaDocumentos.Select(x => new DocumentoElectronicoLiquidacionModel()
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoCabeceraLiquidacion = x.IdDocumentoCabeceraLiquidacion,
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
                NumDocumento = x.NumDocumento,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                DiasCredito = x.DiasCredito??0,
                FechaRegistro = x.FechaCreacion.Value,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                FechaCobro = x.FechaCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            // Group filters apply to the materialized list; an empty or unknown tipoSeleccion,
            // like "Documentos Totales", keeps every row.
            if (!string.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    case "Documentos Emitidos":
                        // Emitted means authorized, not annulled and not collected.
                        docs = docs.Where(x => x.DocAutorizado == true && x.DocAnulado == false && x.DocCobrado == false).ToList();
                        break;
                    case "Documentos Pendientes":
                        // Pending treats a null DocAutorizado the same as false.
                        docs = docs.Where(x => (x.DocAutorizado == false || x.DocAutorizado == null) && x.DocAnulado == false && x.DocCobrado == false).ToList();
                        break;
                    case "Documentos Anulados":
                        docs = docs.Where(x => x.DocAnulado == true).ToList();
                        break;
                    case "Documentos Cobrados":
                        docs = docs.Where(x => x.DocCobrado == true).ToList();
                        break;
                    case "Documentos Totales":
                        docs = docs.ToList();
                        break;
                    default:
                        break;
                }
            }

            // One query for the lines of each document plus one Find per line; the Activo filter
            // leaves out deactivated lines.
            foreach (var documento in docs)
            {
                var detalles = _context.DocumentoDetalleLiquidaciones.
                        Where(x => x.IdDocumentoCabeceraLiquidacion == documento.IdDocumentoCabeceraLiquidacion && x.Activo).ToList();
                        
                foreach (var detalle in detalles)
                {
                    ItemDocumentoCabeceraLiquidacionModel detalleDocumento = new ItemDocumentoCabeceraLiquidacionModel();

                    var producto = _context.Productos.Find(detalle.IdProducto);
                    // Lines whose product is missing are left out of Items, unlike
                    // GetDatosDocumentElectronico, which falls back to the line text.
                    if (producto != null)
                    {
                        detalleDocumento.IdDocumentoCabeceraLiquidacion = detalle.IdDocumentoCabeceraLiquidacion;
                        detalleDocumento.IdProducto = detalle.IdProducto.Value;
                        detalleDocumento.Cantidad = Convert.ToInt32(detalle.Cantidad);
                        detalleDocumento.Precio = detalle.Precio;
                        detalleDocumento.Descuento = detalle.Descuento;
                        detalleDocumento.Subtotal = detalle.SubTotal;
                        detalleDocumento.Total = detalle.Total;
                        detalleDocumento.NombreProducto = producto.Nombre;
                        documento.Items.Add(detalleDocumento);
                    }
                }
            }
            // Fills ErroresDocumentos on each model so GetConteoDocumentos can be called on the
            // returned list.
            ObtenerErroresDocumentos(docs);

            return docs;
        }

        /// <summary>
        /// Api counterpart of ListarDocumentosElectronicos: same company scoping, filters and
        /// projection, driven by filtros and idUsuario, but with no group filter; the list goes
        /// into respuesta.Documentos with lines and errors attached.
        /// </summary>
        public ListarDocumentosGeneradosLiquidacionesViewModel ListarDocumentosElectronicosApi(FiltrosDocumentosElectronicosModel filtros,long idUsuario)
        {
            var respuesta = new ListarDocumentosGeneradosLiquidacionesViewModel();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);
            IQueryable<DocumentoCabeceraLiquidacion> listaDocumentos = _context.DocumentoCabeceraLiquidaciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);
            if (filtros.Desde != null && filtros.Hasta != null)
            {
                listaDocumentos = listaDocumentos.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }
            if (!String.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                // As in the non-Api list, a code replaces the date-filtered query with all active
                // company headers of that Secuencial.
                listaDocumentos = _context.DocumentoCabeceraLiquidaciones.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }
            if (filtros.IdTipoDocumento != null)
            {
                if (filtros.IdTipoDocumento != 0)
                {
                    listaDocumentos = listaDocumentos.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
                }
            }
            if (filtros.IdPersona != null)
            {
                if (filtros.IdPersona != 0)
                {
                    listaDocumentos = listaDocumentos.Where(x => x.IdPersona == filtros.IdPersona);
                }
            }

            respuesta.Documentos = listaDocumentos.Select(x => new DocumentoElectronicoLiquidacionModel()
            {
                ClaveAccesoXML = x.ClaveAccesoXML,
                IdDocumentoCabeceraLiquidacion = x.IdDocumentoCabeceraLiquidacion,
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
                NumDocumento = x.NumDocumento,
                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DocAutorizado = x.DocAutorizado,
                DocEnviar = x.DocEnviar,
                DocFirmado = x.DocFirmado,
                DocRecibido = x.DocRecibido,
                DocRide = x.DocRide,
                DiasCredito = x.DiasCredito ?? 0,
                FechaRegistro = x.FechaCreacion.Value,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                FechaAnulacion = x.FechaAnulacion,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado,
                FechaCobro = x.FechaCobrado,
                MensajeErrorCorreoEnviado = x.MensajeErrorCorreoEnviado,
                MensajeErrorDocAutorizado = x.MensajeErrorDocAutorizado,
                MensajeErrorDocRecibido = x.MensajeErrorDocRecibido,
                MensajeErrorDocRide = x.MensajeErrorDocRide,
                MensajeErrorDocXmlGenerado = x.MensajeErrorDocXmlGenerado,
                MensajeErrorocFirmado = x.MensajeErrorocFirmado
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();

            foreach (var documento in respuesta.Documentos)
            {
                var detalles = _context.DocumentoDetalleLiquidaciones.
                        Where(x => x.IdDocumentoCabeceraLiquidacion == documento.IdDocumentoCabeceraLiquidacion && x.Activo).ToList();

                foreach (var detalle in detalles)
                {
                    ItemDocumentoCabeceraLiquidacionModel detalleDocumento = new ItemDocumentoCabeceraLiquidacionModel();

                    var producto = _context.Productos.Find(detalle.IdProducto);
                    if (producto != null)
                    {
                        detalleDocumento.IdDocumentoCabeceraLiquidacion = detalle.IdDocumentoCabeceraLiquidacion;
                        detalleDocumento.IdProducto = detalle.IdProducto.Value;
                        detalleDocumento.Cantidad = Convert.ToInt32(detalle.Cantidad);
                        detalleDocumento.Precio = detalle.Precio;
                        detalleDocumento.Descuento = detalle.Descuento;
                        detalleDocumento.Subtotal = detalle.SubTotal;
                        detalleDocumento.Total = detalle.Total;
                        detalleDocumento.NombreProducto = producto.Nombre;
                        documento.Items.Add(detalleDocumento);
                    }
                }
            }
            ObtenerErroresDocumentos(respuesta.Documentos);

            return respuesta;
        }

        /// <summary>
        /// Counts documents per status group. The list must already have ErroresDocumentos filled,
        /// as ObtenerErroresDocumentos does, because two counts depend on it. Groups can overlap:
        /// an authorized document that is both annulled and collected counts as annulled and as
        /// collected.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoElectronicoLiquidacionModel> listaDocumentos)
        {
            var contadores = new DocumentosElectronicosConteoPorGrupoModel();
            contadores.NumDocsEmitidos = listaDocumentos.Where(x => x.DocAutorizado.GetValueOrDefault() == true && x.DocAnulado == false && x.DocCobrado == false).Count();
            // Unsent means not authorized (null counts as not), not annulled, not collected and
            // without errors; a document with errors moves to NumDocsErrores instead. Example:
            // DocAutorizado null, neither annulled nor collected, one error: counted only in
            // NumDocsErrores.
            contadores.NumDocsNoEnviados = listaDocumentos.Where(x =>
                ((x.DocAutorizado == false || x.DocAutorizado == null) && x.DocAnulado == false && x.DocCobrado == false) &&
                x.ErroresDocumentos.Any() == false
            ).Count();
            contadores.NumDocsAnulados = listaDocumentos.Where(x => x.DocAnulado == true).Count();
            // Collected documents count only when they are also authorized.
            contadores.NumDocsCobrados = listaDocumentos.Where(x => x.DocCobrado == true && x.DocAutorizado.GetValueOrDefault() == true).Count();
            contadores.NumDocsErrores = listaDocumentos.Where(x => x.DocAutorizado.GetValueOrDefault() == false && x.DocAnulado == false && x.ErroresDocumentos.Any()).Count();

            return contadores;
        }

        /// <summary>
        /// Adds at most one error per document: the first of mail, authorization, reception, Ride,
        /// XML and signature whose message is non-empty and whose flag equals false; a null flag
        /// adds nothing. Errors are appended, so running it twice on one list duplicates them.
        /// Example: reception and signature messages with both flags false add only "Recepción
        /// Documento".
        /// </summary>
        public void ObtenerErroresDocumentos(List<DocumentoElectronicoLiquidacionModel> documentos)
        {
            foreach (var item in documentos)
            {
                ErroresDocumentosLiquidacion errores = new ErroresDocumentosLiquidacion();
                if (!string.IsNullOrEmpty(item.MensajeErrorCorreoEnviado) )
                {
                    if (item.DocEnviar == false)
                    {
                        errores.TipoError = "Envio Correo";
                        errores.Error = item.MensajeErrorCorreoEnviado;
                        item.ErroresDocumentos.Add(errores);
                        // continue skips the remaining checks, so only this error is recorded for
                        // the document.
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(item.MensajeErrorDocAutorizado))
                {
                    if (item.DocAutorizado == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Autorización Documento";
                        errores.Error = item.MensajeErrorDocAutorizado;
                        item.ErroresDocumentos.Add(errores);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(item.MensajeErrorDocRecibido))
                {
                    if (item.DocRecibido == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Recepción Documento";
                        errores.Error = item.MensajeErrorDocRecibido;
                        item.ErroresDocumentos.Add(errores);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(item.MensajeErrorDocRide))
                {
                    if (item.DocRide == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Error Ride";
                        errores.Error = item.MensajeErrorDocRide;
                        item.ErroresDocumentos.Add(errores);
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(item.MensajeErrorDocXmlGenerado))
                {
                    if (item.DocXmlGenerado == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Error generación XML";
                        errores.Error = item.MensajeErrorDocXmlGenerado;
                        item.ErroresDocumentos.Add(errores);
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(item.MensajeErrorocFirmado))
                {
                    if (item.DocFirmado == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Error firma documento";
                        errores.Error = item.MensajeErrorocFirmado;
                        item.ErroresDocumentos.Add(errores);
                    }
                }
            }
        }

        /// <summary>
        /// Single-document version that records every applicable error, not just the first. All
        /// checks except reception also require DocAutorizado not true, so an authorized document
        /// reports at most a reception error. The list is read from doc on return, so doc must not
        /// be null.
        /// </summary>
        public List<ErroresDocumentosLiquidacion> ObtenerErroresDocumento(DocumentoElectronicoLiquidacionModel doc)
        {
            if (doc != null)
            {
                ErroresDocumentosLiquidacion errores = new ErroresDocumentosLiquidacion();
                if (!string.IsNullOrEmpty(doc.MensajeErrorCorreoEnviado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocEnviar == false)
                        {
                            errores.TipoError = "Envio Correo";
                            errores.Error = doc.MensajeErrorCorreoEnviado;
                            doc.ErroresDocumentos.Add(errores);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(doc.MensajeErrorDocAutorizado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocAutorizado == false) //doc.DocAutorizado false es para que cumpla la condicion de Autorizado false.
                        {
                            errores = new ErroresDocumentosLiquidacion();
                            errores.TipoError = "Autorización Documento";
                            errores.Error = doc.MensajeErrorDocAutorizado;
                            doc.ErroresDocumentos.Add(errores);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRecibido))
                {
                    if (doc.DocRecibido == false)
                    {
                        errores = new ErroresDocumentosLiquidacion();
                        errores.TipoError = "Recepción Documento";
                        errores.Error = doc.MensajeErrorDocRecibido;
                        doc.ErroresDocumentos.Add(errores);
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocRide))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocRide == false)
                        {
                            errores = new ErroresDocumentosLiquidacion();
                            errores.TipoError = "Error Ride";
                            errores.Error = doc.MensajeErrorDocRide;
                            doc.ErroresDocumentos.Add(errores);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorDocXmlGenerado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocXmlGenerado == false)
                        {
                            errores = new ErroresDocumentosLiquidacion();
                            errores.TipoError = "Error generación XML";
                            errores.Error = doc.MensajeErrorDocXmlGenerado;
                            doc.ErroresDocumentos.Add(errores);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(doc.MensajeErrorocFirmado))
                {
                    if (doc.DocAutorizado != true)
                    {
                        if (doc.DocFirmado == false)
                        {
                            errores = new ErroresDocumentosLiquidacion();
                            errores.TipoError = "Error firma documento";
                            errores.Error = doc.MensajeErrorocFirmado;
                            doc.ErroresDocumentos.Add(errores);
                        }
                    }
                }
            }

            return doc.ErroresDocumentos;
        }
        /// <summary>
        /// Marks an existing header collected with date and user and commits in a transaction; an
        /// unknown id returns "No existe documento electronico." without saving. Success returns a
        /// default ModeloBaseRespuesta.
        /// </summary>
        public ModeloBaseRespuesta AplicarCobro(long id)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                var documentoCabecera = _context.DocumentoCabeceraLiquidaciones.Find(id);
                if (documentoCabecera != null)
                {
                    documentoCabecera.DocCobrado = true;
                    documentoCabecera.FechaCobrado = DateTime.Now;
                    documentoCabecera.UsuarioModificacion = _currentUser.Identity.Name;
                    documentoCabecera.FechaModificacion = DateTime.Now;
                    _context.SaveChanges();
                    transaction.Commit();
                    return new ModeloBaseRespuesta();
                }
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "No existe documento electronico." };
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                transaction.Rollback();
                return new ModeloBaseRespuesta() { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }

        /// <summary>
        /// Computes one item's subtotal, IVA, discount and tax symbol. The rate comes from the
        /// dated ImpuestoByDates row valid on peticion.Fecha, with 0.12 as fallback, but the branch
        /// is chosen by the catalogue product's IdImpuesto compared with the ids in impuestos. Any
        /// exception returns Exitoso false with a fixed message.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion peticion, long IdEmpresa)
        {
            int DIVISOR_PORCENTAJE = 100;
            try
            {
                impuestos = listaImpuestos.getIdImpuestos();
                // Default 12% rate, used when no dated tax exists for the date.
                decimal calcularIva = 0.12M;
                peticion.Fecha = peticion.Fecha;

                var impuestoItem = _context.ImpuestoByDates.FirstOrDefault(x =>
                        x.Activo &&
                        x.IdProducto == peticion.IdProducto &&
                        DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(peticion.Fecha) &&
                        DbFunctions.TruncateTime(peticion.Fecha) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

                // A dated tax sets both the rate (Tarifa 15 gives 0.15) and peticion.IdImpuesto;
                // otherwise IdImpuesto comes from the product row, or 0 without a product id, and
                // the rate stays 0.12.
                if (impuestoItem != null)
                {
                    peticion.IdImpuesto = impuestoItem.IdImpuesto;
                    calcularIva = impuestoItem.Tarifa.GetValueOrDefault() / DIVISOR_PORCENTAJE;
                }
                else
                {
                    peticion.IdImpuesto = peticion.IdProducto > 0 ? _context.Productos.FirstOrDefault(x => x.IdProducto == peticion.IdProducto).IdImpuesto : 0L;
                }

                // The product comes from catalogosClient.GetProductos for the company; a product
                // outside that list is null and the condition below throws, which ends in the
                // catch.
                var producto = catalogosClient.GetProductos(IdEmpresa).FirstOrDefault(x => x.IdProducto == peticion.IdProducto);
                decimal subTotal = 0.00M;
                decimal subTotalIva = 0.00M;
                decimal subTotalSinIva = 0.00M;
                decimal subTotalNoObjetoIva = 0.00M;

                decimal calcularDescuento = 0.00M;
                var descuento = peticion.PorcentajeDescuento;
                var tipoImpuesto = "";
                // Zero quantity, no product id, or a product with IdImpuesto 0 skip every branch:
                // all amounts stay 0 and TipoImpuesto stays empty. A tax id matching none of the
                // three branches gives the same result.
                if (peticion.IdProducto > 0 && peticion.Cantidad > 0 && producto.IdImpuesto != 0)
                {
                    // For taxed products the base uses the request's PrecioManual only when the
                    // product allows manual pricing and one is given; otherwise the catalogue
                    // Precio.
                    if (producto.IdImpuesto == impuestos.IdImpuestoIva12 || producto.IdImpuesto == impuestos.IdImpuestoIva15)
                    {
                        if (producto.PrecioManual.GetValueOrDefault(false))
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subTotalSinIva = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subTotalSinIva = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subTotalSinIva = producto.Precio * peticion.Cantidad;
                        }

                        decimal calcularSubtotalIva = 0;
                        // IVA is taken on the discounted base. Example: Precio 10, Cantidad 3, 10%
                        // discount, rate 0.15: base 30, discount 3, IVA (30 - 3) * 0.15 = 4.05.
                        if (peticion.PorcentajeDescuento > 0)
                        {
                            decimal calcularSubtotalSinIva = 0;
                            if (producto.PrecioManual.GetValueOrDefault(false) && peticion.PrecioManual != null)
                            {
                                calcularSubtotalSinIva = (peticion.PrecioManual.Value * peticion.Cantidad) * (peticion.PorcentajeDescuento.Value / 100);
                            }
                            else
                            {
                                calcularSubtotalSinIva = (producto.Precio * peticion.Cantidad) * (peticion.PorcentajeDescuento.Value / 100);
                            }

                            calcularSubtotalIva = (subTotalSinIva - calcularSubtotalSinIva) * calcularIva;
                        }
                        else
                        {
                            calcularSubtotalIva = (subTotalSinIva * calcularIva);
                        }
                        subTotalIva = calcularSubtotalIva;
                        // subTotal keeps the undiscounted base; the discount is removed once,
                        // after the branches.
                        subTotal = subTotalSinIva;

                        // The symbol depends on the product's IdImpuesto being 1 (12% symbol) or
                        // anything else (15% symbol), not on the dated rate used for the amount.
                        tipoImpuesto = (producto.IdImpuesto == 1) ? ImpuestosServices.SimboloPorcentaje12 : ImpuestosServices.SimboloPorcentaje15;
                    }
                    else if (producto.IdImpuesto == impuestos.IdImpuestoIva0)
                    {
                        if (producto.PrecioManual.GetValueOrDefault(false))
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subTotal = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subTotal = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subTotal = producto.Precio * peticion.Cantidad;
                        }

                        tipoImpuesto = ImpuestosServices.SimboloPorcentaje0;
                    }
                    else if (producto.IdImpuesto == impuestos.IdImpuestoNoIva)
                    {
                        if (producto.PrecioManual.GetValueOrDefault(false))
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subTotal = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subTotal = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subTotal = producto.Precio * peticion.Cantidad;
                        }

                        tipoImpuesto = ImpuestosServices.SimboloNoIva;
                    }

                }
                // SubtotalNoObjetoIva is always 0 here, since its variable is never assigned after
                // initialization.
                var responseValue = new DocumentoElectronicoSubtotalesRespuesta()
                {
                    SubtotalItem = subTotal,
                    SubtotalItemIva = subTotalIva,
                    TipoImpuesto = tipoImpuesto,
                    SubtotalSinIva = subTotalSinIva,
                    SubtotalNoObjetoIva = subTotalNoObjetoIva
                };

                // ImpuestoAplica depends on the request date compared with FechaInicio15SRI,
                // whatever the product's tax.
                responseValue.ImpuestoAplica = peticion.Fecha.Date >= FechaInicio15SRI ? ImpuestosServices.SimboloPorcentaje15 : ImpuestosServices.SimboloPorcentaje12;
                // Any discount value, even 0, enters this block and is removed from SubtotalItem
                // for every tax kind. Continuing the example: SubtotalItem 30 becomes 27 and
                // TotalDescuentoItem is 3.
                if (descuento.HasValue)
                {
                    calcularDescuento = descuento.Value / DIVISOR_PORCENTAJE;
                    decimal descuentoTotal = responseValue.SubtotalItem * calcularDescuento;
                    responseValue.SubtotalItem = responseValue.SubtotalItem - descuentoTotal;
                    responseValue.TotalDescuentoItem = descuentoTotal;

                    // Only taxed items have a positive SubtotalSinIva, so only they get it
                    // reduced, here from 30 to 27; the other kinds keep 0 there.
                    if (subTotalSinIva > 0)
                    {
                        responseValue.SubtotalSinIva = responseValue.SubtotalSinIva - descuentoTotal;
                        responseValue.TotalDescuentoItem = descuentoTotal;
                    }
                }

                return responseValue;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new DocumentoElectronicoSubtotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al obtener subtotal del producto."
                };
            }
        }

        /// <summary>
        /// Sums CalcularSubtotalProducto results over the items, passing each item's ValorDescuento
        /// as its discount percentage. CalcularSubtotalProducto catches its own errors, so a
        /// failing item contributes its default response values and the loop carries on; an empty
        /// list returns a response with nothing added.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentoCabeceraLiquidacionModel> items, long IdEmpresa)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta responseValue = new DocumentoElectronicoTotalesRespuesta();
                foreach (var item in items)
                {
                    var subtotalItemPeticion = new DocumentoElectronicoSubtotalesPeticion()
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.ValorDescuento,
                        Precio = item.Precio,
                        Fecha = item.Fecha
                    };
                    var subtotalitemRespuesta = CalcularSubtotalProducto(subtotalItemPeticion, IdEmpresa);

                    // These labels are rewritten on every pass, so they end up reflecting the last
                    // item's date.
                    responseValue.SubtotalIVA = $"Subtotal {subtotalitemRespuesta.ImpuestoAplica}";
                    responseValue.SimboloIVA = $"IVA {subtotalitemRespuesta.ImpuestoAplica}";
                    // The case labels are literal strings that must match the symbols
                    // CalcularSubtotalProducto writes into TipoImpuesto; a symbol matching no
                    // case, such as the empty one for skipped items, reaches only
                    // TotalDocumentoElectronico.
                    switch (subtotalitemRespuesta.TipoImpuesto)
                    {
                        case "15%":
                            responseValue.SubtotalItemsMasIva += subtotalitemRespuesta.SubtotalSinIva;
                            responseValue.SubtotalItemsIva += subtotalitemRespuesta.SubtotalItemIva;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                        case "12%":
                            responseValue.SubtotalItemsMasIva += subtotalitemRespuesta.SubtotalSinIva;
                            responseValue.SubtotalItemsIva += subtotalitemRespuesta.SubtotalItemIva;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                        case "0%":
                            responseValue.SubtotalItemsCeroIva += subtotalitemRespuesta.SubtotalItem;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                        case "NO":
                            responseValue.SubtotalItemsNoGrabaIva += subtotalitemRespuesta.SubtotalItem;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                    }
                    // The document total adds the discounted SubtotalItem and the IVA: the example
                    // item gives 27 + 4.05 = 31.05.
                    responseValue.TotalDocumentoElectronico += subtotalitemRespuesta.SubtotalItem + subtotalitemRespuesta.SubtotalItemIva + subtotalitemRespuesta.SubtotalNoObjetoIva;
                }

                return responseValue;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new DocumentoElectronicoTotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }

        /// <summary>
        /// Api totals: the company comes from idUsuario's first active link, the discount
        /// percentage from each item's Descuento rather than ValorDescuento, and the IVA label
        /// fields are not filled.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItemsApi(List<ItemDocumentoCabeceraLiquidacionModel> items,long idUsuario)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta responseValue = new DocumentoElectronicoTotalesRespuesta();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                foreach (var item in items)
                {
                    var subtotalItemPeticion = new DocumentoElectronicoSubtotalesPeticion()
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.Descuento,
                        Fecha = item.Fecha
                    };
                    var subtotalitemRespuesta = CalcularSubtotalProducto(subtotalItemPeticion, empresa.IdEmpresa);
                    switch (subtotalitemRespuesta.TipoImpuesto)
                    {
                        case "15%":
                        // The 15% and 12% symbols share one case.
                        case "12%":
                            responseValue.SubtotalItemsMasIva += subtotalitemRespuesta.SubtotalSinIva;
                            responseValue.SubtotalItemsIva += subtotalitemRespuesta.SubtotalItemIva;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                        case "0%":
                            responseValue.SubtotalItemsCeroIva += subtotalitemRespuesta.SubtotalItem;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                        case "NO":
                            responseValue.SubtotalItemsNoGrabaIva += subtotalitemRespuesta.SubtotalItem;
                            responseValue.TotalDescuento += subtotalitemRespuesta.TotalDescuentoItem;
                            break;
                    }
                    responseValue.TotalDocumentoElectronico += subtotalitemRespuesta.SubtotalItem + subtotalitemRespuesta.SubtotalItemIva + subtotalitemRespuesta.SubtotalNoObjetoIva;
                }

                return responseValue;
            }
            catch (Exception e)
            {
                _logger.Error("API" + e.Message);
                return new DocumentoElectronicoTotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }

        /// <summary>
        /// Registers a person under the company whose IdUsuario is the current user, unless an
        /// active person with the same Ruc already exists there. The Ruc also fills
        /// NumIdentificacion, while Identificacion is left empty.
        /// </summary>
        public RegistroPersonaRespuestaModel CrearPersona(AgricolaData.ViewModel.ItemPersonaViewModel modelo)
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The company comes from Empresas.IdUsuario, not from the UsuariosxEmpresas link
                // used by the other methods.
                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Ruc == modelo.Ruc);
                if (persona == null)
                {
                    Persona registro = new Persona();
                    registro.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    registro.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    registro.Identificacion = "";
                    registro.Ruc = modelo.Ruc;
                    registro.RazonSocial = modelo.RazonSocial;
                    registro.NombreComercial = modelo.NombreComercial;
                    registro.Direccion = modelo.Direccion;
                    registro.Telefono = modelo.Telefono;
                    registro.Extranjero = modelo.Extranjero;
                    registro.Correo = modelo.Correo;
                    registro.Correo2 = modelo.Correo2;
                    registro.IdUsuario = IdUsuario;
                    registro.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    registro.IdRegimen = modelo.IdRegimen;
                    registro.NumIdentificacion = modelo.Ruc;
                    registro.IdEmpresa = Empresa.IdEmpresa;
                    registro.Activo = true;
                    registro.FechaCreacion = DateTime.Now;
                    registro.UsuarioCreacion = "SYSTEM";
                    _context.Personas.Add(registro);
                    _context.SaveChanges();
                    // The success response sets only id, name and message; Exitoso keeps its
                    // default.
                    return new RegistroPersonaRespuestaModel()
                    {
                        IdPersona = registro.IdPersona,
                        NombrePersona = registro.Ruc + " " + registro.RazonSocial,
                        Mensaje = "Se registro exitosamente persona con RUC" + registro.Ruc + "."
                    };
                }
                return new RegistroPersonaRespuestaModel()
                {
                    Exitoso = false,
                    Mensaje = "La persona ya se encuentra registrada."
                };
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new RegistroPersonaRespuestaModel()
                {
                    Exitoso = false,
                    Mensaje = e.Message
                };
            }

        }
        /// <summary>
        /// Reads a stored PDF or XML for a settlement and returns its bytes and file name, or null
        /// on any failure, such as an unknown id or a missing file.
        /// </summary>
        public DescargarArchivoFacturaModel DownloadFileLiquidacion(long IdDocumento,string extension, long idUsuario)
        {
            try
            {
                DescargarArchivoFacturaModel respuesta = new DescargarArchivoFacturaModel();
                var facturaSeleccionada = _context.DocumentoCabeceraLiquidaciones.Where(c => c.IdDocumentoCabeceraLiquidacion == IdDocumento).FirstOrDefault();
                // Only the Ruc of the active company owned by idUsuario is read; it names the
                // company folder in the PDF path.
                string nombreEmpresa = _context.Empresas.Where(x => x.IdUsuario == idUsuario && x.Activo).Select(x => x.Ruc).FirstOrDefault();
                
                string nombreArchivo = "";
                string carpetaRuta = "";

                // Exactly "pdf" selects the company's PDF folder; any other extension reads the
                // XML from a shared folder of authorized documents. In both cases the file name is
                // ClaveAccesoXML plus the extension.
                if (extension == "pdf")
                {
                    nombreArchivo = facturaSeleccionada.ClaveAccesoXML + ".pdf";
                    carpetaRuta = @"C:\\PruebasFacturacion\\" + nombreEmpresa + "\\LD\\pdf\\";
                }
                else
                {
                    nombreArchivo = facturaSeleccionada.ClaveAccesoXML + ".xml";
                    carpetaRuta = @"C:\PruebasFacturacion\documentosautorizados\";
                }
                byte[] fileBytes = System.IO.File.ReadAllBytes(carpetaRuta + nombreArchivo);

                string extensionArchivo = System.Web.MimeMapping.GetMimeMapping(carpetaRuta);
                ContentDisposition cd = new ContentDisposition
                {
                    FileName = nombreArchivo,
                    Inline = true
                };
                respuesta.Datos = fileBytes;
                // Ruta carries only the file name, not the folder.
                respuesta.Ruta = nombreArchivo;
                return respuesta;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Updates a settlement that is not authorized, inside one transaction: validates the
        /// request, rewrites the header and resets its status flags, deactivates lines missing from
        /// the request, updates or adds the rest, then recomputes subtotals from the active lines.
        /// Establishment, point of sale, Secuencial and ClaveAccesoXML keep their stored values.
        /// Any exception rolls back and returns the message.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel EditarDocumento(DocumentoElectronicoLiquidacionModel modelo, long? idUsuario = null)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                impuestos = getIdImpuestosList();
                // idUsuario lets Api callers choose the company; otherwise the request principal's
                // id is used.
                long IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                // Exitoso starts true; each failed check below clears it and adds its message, so
                // several problems are reported together. Example: invalid DiasCredito and
                // IdFormaPago give both messages joined without a separator.
                modelo.Exitoso = true;
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                if (modelo == null)
                {
                    throw new Exception("El modelo de la liquidacion no puede ser nulo");
                }

                // An empty item list returns at once.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                // Rejects a date whose ToString text equals that of the default DateTime in a
                // culture that prints it in this form.
                if (modelo.FechaEmision == null || modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta.";
                }
                // Credit days must be positive; 0 is rejected.
                if (modelo.DiasCredito == null || modelo.DiasCredito <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que los días de crédito sean correctos.";
                }

                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que la forma de pago sea correcta.";
                }
                if (!modelo.Exitoso)
                {
                    return modelo;
                }

                // A missing percentage becomes 0 and is stored on the header.
                if(!modelo.PorcentajeDescuento.HasValue)
                {
                    modelo.PorcentajeDescuento = 0M;
                }

                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                // A non-positive IdPersona stops the edit with the message set here.
                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la forma de pago sea correcta.";
                    return modelo;
                }
                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Liquidación de compra de bienes o servicios" && c.DocumentoSri == true);
                UnidadMedida unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");


                DocumentoCabeceraLiquidacion registro = _context.DocumentoCabeceraLiquidaciones.Find(modelo.IdDocumentoCabeceraLiquidacion);
                // Authorized documents are refused with a new model carrying only the error; a
                // null or false DocAutorizado lets the edit go on.
                if (registro.DocAutorizado != null)
                {
                    if (registro.DocAutorizado == true)
                    {
                        var error = new DocumentoElectronicoLiquidacionModel();
                        error.Exitoso = false;
                        error.Mensaje = "Documento no apto para editar.";
                        return error;
                    }
                }
                registro.FechaEmision = modelo.FechaEmision;
                registro.Descripcion = modelo.Descripcion;
                registro.FechaVencimiento = modelo.FechaEmision;
                registro.DireccionMatriz = Empresa.Direccion;
                registro.DireccionSucursal = Empresa.Direccion;
                registro.NumDocumento = modelo.NumDocumento;
                registro.Info1Direccion = modelo.Info1Direccion;
                registro.DiasCredito = modelo.DiasCredito;
                registro.CodVendedor = modelo.CodVendedor;
                // Resets the status flags just as creation sets them.
                registro.DocFirmado = false;
                registro.DocAutorizado = false;
                registro.DocEnviar = false;
                registro.DocXmlGenerado = false;
                registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                if (Empresa != null && Empresa.IdEmpresa > 0)
                    registro.IdEmpresa = Empresa.IdEmpresa;
                if (TipoDocumento.IdTipoDocumento > 0)
                    registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                if (modelo.IdPersona > 0)
                    registro.IdPersona = persona.IdPersona;
                if (modelo.IdFormaPago > 0)
                    registro.IdFormaPago = modelo.IdFormaPago;
                registro.Info2Email = modelo.Info2Email;
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                // ComprobantevTotal keeps the model's value; the recomputation below does not
                // touch it.
                registro.ComprobantevTotal = modelo.ComprobantevTotal;
                registro.Activo = true;
                registro.FechaModificacion = DateTime.Now;
                registro.UsuarioModificacion = _currentUser.Identity.Name;
                _context.SaveChanges();
                // Ids of request lines that already exist; new lines carry no positive id.
                List<long?> idsDetalle = modelo.Items.Where(x => x.IdDocumentoDetalleLiquidacion > 0).Select(c => c.IdDocumentoDetalleLiquidacion).ToList();

                // Stored lines of this header that are not listed are deactivated with deletion
                // date and user, not removed.
                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(x => !idsDetalle.Contains(x.IdDocumentoDetalleLiquidacion) && x.IdDocumentoCabeceraLiquidacion == registro.IdDocumentoCabeceraLiquidacion).ToList())
                {
                    item.Activo = false;
                    item.FechaEliminacion = DateTime.Now;
                    item.UsuarioEliminacion = _currentUser.Identity.Name;
                }
                _context.SaveChanges();
                decimal descuentos = 0;
                foreach (var item in modelo.Items)
                {
                    // Find locates an existing line by id; when it returns nothing, a new line is
                    // built.
                    DocumentoDetalleLiquidacion detalle = _context.DocumentoDetalleLiquidaciones.Find(item.IdDocumentoDetalleLiquidacion);
                    if (detalle == null)
                    {
                        detalle = new DocumentoDetalleLiquidacion();
                        detalle.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                        detalle.IdProducto = item.IdProducto;
                        detalle.Cantidad = item.Cantidad;
                        detalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                        // With a product, the line takes the product's own unit instead of
                        // "Unidad".
                        if (item.IdProducto > 0)
                        {
                            var productoItem = _context.Productos.Find(item.IdProducto);
                            detalle.IdUnidadMedida = productoItem.UnidadMedida.IdUnidadMedida;
                        }
                        detalle.Precio = item.Precio;
                        detalle.SubTotal = item.Cantidad * item.Precio;
                        detalle.Total = item.Cantidad * item.Precio;
                        detalle.DetalleDocumento = item.Descripcion;
                        detalle.Activo = true;
                        detalle.FechaCreacion = DateTime.Now;
                        detalle.UsuarioCreacion = _currentUser.Identity.Name;
                        // Line discounts use each item's own Descuento percentage, not the
                        // header's. SubTotal becomes net while Total stays gross: Cantidad 2,
                        // Precio 10 and Descuento 10 give ValorDescuento 2, SubTotal 18 and Total
                        // 20.
                        if (item.Descuento > 0M)
                        {
                            decimal calcularDescuento = item.Cantidad * item.Precio * item.Descuento / 100;
                            detalle.ValorDescuento = calcularDescuento;
                            detalle.Descuento = item.Descuento;
                            detalle.SubTotal = detalle.SubTotal - calcularDescuento;
                        }
                        _context.DocumentoDetalleLiquidaciones.Add(detalle);
                    }
                    else
                    {
                        detalle.IdProducto = item.IdProducto;
                        detalle.Cantidad = item.Cantidad;
                        detalle.IdUnidadMedida = detalle.IdUnidadMedida;
                        if (item.IdProducto > 0)
                        {
                            var productoItem = _context.Productos.Find(item.IdProducto);
                            detalle.IdUnidadMedida = productoItem.UnidadMedida.IdUnidadMedida;
                        }
                        detalle.Precio = item.Precio;
                        detalle.SubTotal = item.Cantidad * item.Precio;
                        detalle.Total = item.Cantidad * item.Precio;
                        detalle.DetalleDocumento = item.Descripcion;
                        detalle.Activo = true;
                        detalle.FechaModificacion = DateTime.Now;
                        detalle.UsuarioModificacion = _currentUser.Identity.Name;
                        // Clears any earlier discount first, so an item sent without one loses its
                        // stored discount.
                        detalle.ValorDescuento = detalle.Descuento = 0;
                        if (item.Descuento > 0M)
                        {
                            decimal calcularDescuento = item.Cantidad * item.Precio * item.Descuento / 100;
                            detalle.ValorDescuento = calcularDescuento;
                            detalle.Descuento = item.Descuento;
                            detalle.SubTotal = detalle.SubTotal - calcularDescuento;
                        }
                    }
                }
                // New and updated lines are saved before the totals query reads them back.
                _context.SaveChanges();
                decimal subtotalIvaCero = 0;
                decimal subtotalIva12 = 0;
                decimal ivaTotal = 0;
                decimal subtotalNoObjetoIva = 0;

                // Only active lines count, so the lines just deactivated drop out of the totals.
                foreach (var item in _context.DocumentoDetalleLiquidaciones.Where(c => c.IdDocumentoCabeceraLiquidacion == registro.IdDocumentoCabeceraLiquidacion && c.Activo).ToList())
                {
                    var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

                    var impuestoItem = _context.ImpuestoByDates.FirstOrDefault(x =>
                        x.Activo &&
                        x.IdProducto == item.IdProducto &&
                        DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision) &&
                        DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;
                    item.ValorDescuento = item.ValorDescuento.GetValueOrDefault();

                    // With a dated 12% or 15% tax, Total minus ValorDescuento goes to the taxed
                    // subtotal and IVA is taken on it: the example line with Tarifa 15 adds 18 and
                    // 2.70. continue keeps the line out of the other buckets.
                    if ((impuestoItem?.IdImpuesto == impuestos.IdImpuestoIva12) || 
                        (impuestoItem?.IdImpuesto == impuestos.IdImpuestoIva15) )
                    {
                        subtotalIva12 = subtotalIva12 + (item.Total - item.ValorDescuento ?? 0M);
                        ivaTotal = ivaTotal + ((item.Total - item.ValorDescuento) * impuestoItem.Tarifa).GetValueOrDefault() / 100;
                        continue;
                    }
                    // Without a dated taxed rate, the product's current tax decides between the
                    // non-object and zero-rate buckets; any other tax adds to no bucket.
                    if (item.Producto?.Impuesto.IdImpuesto == impuestos.IdImpuestoNoIva)
                    {
                        subtotalNoObjetoIva = subtotalNoObjetoIva + (item.Total - item.ValorDescuento.GetValueOrDefault());
                    }
                    else if (item.Producto?.Impuesto.IdImpuesto == impuestos.IdImpuestoIva0)
                    {
                        subtotalIvaCero = subtotalIvaCero + (item.Total - item.ValorDescuento.GetValueOrDefault());
                    }
                }

                // The header subtotals are rebuilt from the buckets, replacing the values copied
                // from the model earlier.
                registro.ComprobantevIvatotal = ivaTotal;
                registro.ComprobantevSubtotal0 = subtotalIvaCero;
                registro.ComprobantevSubtotalNoIva = subtotalNoObjetoIva;
                registro.ComprobantevSubtotal12 = subtotalIva12;
                registro.ComprobantevSubtotal = subtotalIvaCero + subtotalIva12 + subtotalNoObjetoIva;
                registro.ComprobantevSubSinImpuesto = subtotalIvaCero + subtotalIva12 + subtotalNoObjetoIva - descuentos;
                _context.SaveChanges();
                modelo.IdDocumentoCabeceraLiquidacion = registro.IdDocumentoCabeceraLiquidacion;
                modelo.Exitoso = true;
                // Commits only after the final save, so every change made since BeginTransaction
                // becomes visible together.
                transaction.Commit();
                return modelo;
            }
            catch (Exception e)
            {
                _logger.Error("LiquidacionesClient - editarDocumento:: " + e.Message + " ST: " + e.StackTrace);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                // Rollback undoes the header, line and total changes made in this call.
                transaction.Rollback();
                return modelo;
            }
        }
    }
}
