/*
 * Creates, edits and lists quotation (proforma) documents stored as ProformaCabeceras headers with
 * ProformaDetalles lines, always for the active company linked to a user through
 * UsuariosxEmpresas. Creation stamps a nine-digit number from the company's document sequence,
 * advances that sequence, writes the lines and then reloads them to work out tax buckets and
 * totals that overwrite the header. CalcularTotalesItemsApi adds up per-line results from
 * CalcularSubtotalProducto, and CrearCotizacionApi uses that sum for the header total and
 * discount. All methods of one instance share the same context, logger and captured user. The API
 * create and the edit run inside a database transaction that is rolled back on any exception.
 */
using AgricolaData;
using AgricolaData.Entities;
using Microsoft.AspNet.Identity;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Jalvotec.Models.General;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Data.SqlClient;
using NLog;

namespace Jalvotec.Logic.Cotizacion
{
    public class CotizacionClient
    {
        /// <summary>
        /// Named NLog logger. The API create, the edit and the two calculators write only the
        /// exception message to it before returning a failure model.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// One Entity Framework context per instance, used by every method. Entities loaded in one
        /// call stay tracked for later calls on the same instance, and each SaveChanges writes all
        /// pending changes.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Taken once from the current HTTP request. The audit fields UsuarioCreacion,
        /// UsuarioModificacion and UsuarioEliminacion read its name, even in methods that receive
        /// an explicit user id.
        /// </summary>
        private IPrincipal _currentUser;
        /// <summary>
        /// Used only by CalcularSubtotalProducto, to get the company's product model with its
        /// price, manual-price flag and tax id.
        /// </summary>
        private CatalogosClient catalogosClient;

        DateTime FechaInicio15SRI = new DateTime(2024, 04, 01);

        /// <summary>
        /// HttpContext.Current is null outside an ASP.NET request, so constructing this class
        /// without one throws when the User is read.
        /// </summary>
        public CotizacionClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
            catalogosClient = new CatalogosClient();
        }

        /// <summary>
        /// Inserts the header, advances the sequence, inserts the lines, then recomputes the
        /// header's subtotal and IVA buckets from the saved lines. No transaction is used, so each
        /// SaveChanges commits on its own: a failure after the header insert leaves the header and
        /// the advanced sequence stored. Returns the model with the new id, a failure model when no
        /// sequence exists, or null when the model is null.
        /// </summary>
        public CotizacionModel CrearCotizacion(CotizacionModel modelo)
        {
            try
            {
                // The identity's user id is read as a long. It is used only to find the user's
                // company link.
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The first active company link wins. When none exists, usuarioEmpresa is null and
                // the company query below throws, and the catch rethrows that exception.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (modelo != null)
                {
                    var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                    var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                    // The document type is found by its fixed name "Proforma". It is needed both
                    // to find the sequence and to stamp the header.
                    var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");

                    // Every new line gets this "Unidad" unit, whatever product it carries.
                    var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                    // The sequence is kept per company and document type. If it is missing, the
                    // method returns before writing anything.
                    var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);
                    if (secuencia == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                        return modelo;
                    }

                    // FechaVencimiento is set to the issue date, so the due date never reflects
                    // DiasCredito.
                    ProformaCabecera registro = new ProformaCabecera
                    {
                        FechaEmision = modelo.FechaEmision,
                        Descripcion = modelo.Descripcion,
                        FechaVencimiento = modelo.FechaEmision,
                        DireccionMatriz = Empresa.Direccion,
                        DireccionSucursal = Empresa.Direccion,
                        NumDocumento = modelo.NumDocumento,
                        Info1Direccion = modelo.Info1Direccion,
                        DiasCredito = modelo.DiasCredito,
                        CodVendedor = modelo.CodVendedor,
                        ComprobantevDescuentoTotal = modelo.TotalDescuento,
                        PorcentajeDescuento = modelo.PorcentajeDescuento,
                    };

                    if (Empresa != null && Empresa.IdEmpresa > 0)
                    {
                        registro.IdEmpresa = Empresa.IdEmpresa;
                    }

                    // The person is stamped only for a positive IdPersona. If that id matches no
                    // active person, persona is null and this line throws.
                    if (modelo.IdPersona > 0)
                    {
                        registro.IdPersona = persona.IdPersona;
                    }

                    registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;

                    // A zero IdFormaPago leaves the header's payment method at its default.
                    if (modelo.IdFormaPago > 0)
                    {
                        registro.IdFormaPago = modelo.IdFormaPago;
                    }

                    registro.Info2Email = modelo.Info2Email;

                    // The counter is zero-padded to nine digits, so 42 becomes "000000042".
                    registro.Secuencial = secuencia.SecuenciaDocumento.ToString("D9");

                    // The model's totals are stored first as provisional values. Steps 205–213
                    // overwrite every bucket computed from the lines, but ComprobantevTotal keeps
                    // the value sent by the caller.
                    registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;

                    registro.ComprobantevSubtotal8 = modelo.ComprobantevSubtotal8;
                    registro.ComprobantevSubtotal5 = modelo.ComprobantevSubtotal5;
                    registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                    // A null IVA total from the model is stored as zero.
                    registro.ComprobantevIvatotal5 = modelo.ComprobantevIvatotal5 ?? 0;
                    registro.ComprobantevIvatotal8 = modelo.ComprobantevIvatotal8 ?? 0;
                    registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                    registro.ComprobantevTotal = modelo.ComprobantevTotal;
                    registro.Activo = true;
                    registro.FechaCreacion = DateTime.Now;
                    // The header creator is recorded as the fixed text "SYSTEM", while each line
                    // records the signed-in user's name.
                    registro.UsuarioCreacion = "SYSTEM";
                    registro.IdPuntoVenta = modelo.IdPuntoVenta;
                    registro.IdEstablecimiento = modelo.IdEstablecimiento;
                    _context.ProformaCabeceras.Add(registro);
                    // The insert must be saved here so the generated IdProformaCabecera exists.
                    // The sequence step and every line depend on that id.
                    _context.SaveChanges();

                    // The counter advances only after the header got a real id, so the next
                    // proforma of this company receives the next number.
                    if (registro.IdProformaCabecera > 0)
                    {
                        secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                        _context.SaveChanges();
                    }




                    // Each line stores SubTotal as the gross amount and Total as the net amount
                    // after any percentage discount.
                    foreach (var item in modelo.Items)
                    {
                        ProformaDetalle detalleDocumento = new ProformaDetalle();
                        detalleDocumento.IdProformaCabecera = registro.IdProformaCabecera; ;
                        detalleDocumento.IdProducto = item.IdProducto;
                        detalleDocumento.Cantidad = item.Cantidad;
                        detalleDocumento.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                        detalleDocumento.Precio = item.Precio;
                        detalleDocumento.SubTotal = item.Cantidad * item.Precio;
                        detalleDocumento.Total = item.Cantidad * item.Precio;
                        detalleDocumento.DetalleDocumento = item.Descripcion;
                        detalleDocumento.Activo = true;
                        detalleDocumento.FechaCreacion = DateTime.Now;
                        detalleDocumento.UsuarioCreacion = _currentUser.Identity.Name;
                        if (item.Descuento > 0)
                        {
                            // Discount is a percentage of the gross amount. Quantity 4 at price 25
                            // with 10 gives 100 × 10 / 100 = 10, so ValorDescuento is 10, SubTotal
                            // stays 100 and Total becomes 90.
                            decimal ValDescuento = item.Cantidad * item.Precio * (item.Descuento) / 100;
                            detalleDocumento.ValorDescuento = ValDescuento;
                            detalleDocumento.Descuento = item.Descuento;
                            detalleDocumento.Total = detalleDocumento.SubTotal - ValDescuento;
                        }
                        _context.ProformaDetalles.Add(detalleDocumento);
                    }
                    // The lines are saved before the tax pass below, because that pass reads them
                    // back from the database rather than from the model.
                    _context.SaveChanges();

                    decimal TotalImpuesto = 0;


                    // The tax rows are looked up by fixed names; only the 0% and no-object lookups
                    // also require Activo. If any of these rows is missing, reading its IdImpuesto
                    // in the loop throws.
                    Impuesto impuestoIvaCero = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                    Impuesto impuestoNoObj = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "NO OBJETO DE IVA");
                    Impuesto impuestoIva8 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 8%");
                    Impuesto impuestoIva5 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 5%");
                    Impuesto impuestoIva15 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 15%");
                    Impuesto impuestoIva12 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 12%");

                    decimal totalSubtotal12 = 0;

                    decimal totalSubtotal5 = 0;
                    decimal totalIva5 = 0;
                    decimal totalSubtotal8 = 0;
                    decimal totalIva8 = 0;

                    decimal TotalSubCero = 0;
                    decimal TotalSubNoGravaIva = 0;


                    // The lines are read back from the database, so each one carries its stored
                    // ValorDescuento. The entities are tracked, so changes made in this loop are
                    // saved at 214.
                    foreach (var item in _context.ProformaDetalles.Where(c => c.IdProformaCabecera == registro.IdProformaCabecera).ToList())
                    {
                        Producto producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                        // Finds the first active dated tax row for the product whose start and end
                        // dates include the issue date, comparing calendar days only. The result
                        // is null when no row matches.
                        var impuestoxFecha = _context.ImpuestoByDates.Where(x => x.Activo && x.IdProducto == item.IdProducto && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision) && DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))
                                                                  .FirstOrDefault()?.Impuesto;

                        // SubTotal is reset to the gross amount. Every bucket below subtracts
                        // ValorDescuento from it to get the net base.
                        item.SubTotal = item.Precio * item.Cantidad;

                        // IVA 12% and IVA 15% share one bucket. A line with no dated tax matches
                        // no bucket, because a null id never equals a real one.
                        if (impuestoxFecha?.IdImpuesto == impuestoIva12.IdImpuesto || impuestoxFecha?.IdImpuesto == impuestoIva15.IdImpuesto)
                        {
                            totalSubtotal12 += item.SubTotal - item.ValorDescuento;
                            // The ?? applies to the whole product, so a null Tarifa adds 0.
                            // Example: SubTotal 50, discount 5 and rate 15 give 45 × 15 = 675,
                            // which adds 6.75 to TotalImpuesto.
                            decimal valor = (item.SubTotal - item.ValorDescuento) * impuestoxFecha.Tarifa ?? 0;
                            TotalImpuesto += valor / 100;
                        }

                        // Lines taxed at IVA 5% and IVA 8% keep their own base and IVA totals,
                        // separate from the 12/15 bucket.
                        if (impuestoxFecha?.IdImpuesto == impuestoIva5.IdImpuesto)
                        {
                            totalSubtotal5 += item.SubTotal - item.ValorDescuento;
                            decimal valor = (item.SubTotal - item.ValorDescuento) * impuestoxFecha.Tarifa ?? 0;
                            totalIva5 += valor / 100;
                        }
                        if (impuestoxFecha?.IdImpuesto == impuestoIva8.IdImpuesto)
                        {
                            totalSubtotal8 += item.SubTotal - item.ValorDescuento;
                            decimal valor = (item.SubTotal - item.ValorDescuento) * impuestoxFecha.Tarifa ?? 0;
                            totalIva8 += valor / 100;
                        }

                        // The zero-rated and no-object buckets use the product's own IdImpuesto,
                        // not the dated tax. A line can therefore add to a dated IVA bucket and to
                        // one of these buckets at the same time.
                        if (producto.IdImpuesto == impuestoIvaCero.IdImpuesto)
                        {
                            TotalSubCero += item.SubTotal - item.ValorDescuento;
                        }
                        if (producto.IdImpuesto == impuestoNoObj.IdImpuesto)
                        {
                            TotalSubNoGravaIva += item.SubTotal - item.ValorDescuento;
                        }
                    }
                    // The recomputed values replace the provisional totals copied from the model.
                    registro.ComprobantevIvatotal = TotalImpuesto;
                    registro.ComprobantevSubtotal5 = totalSubtotal5;
                    registro.ComprobantevIvatotal5 = totalIva5;
                    registro.ComprobantevSubtotal8 = totalSubtotal8;
                    registro.ComprobantevIvatotal8 = totalIva8;
                    registro.ComprobantevSubtotal0 = TotalSubCero;
                    registro.ComprobantevSubtotal12 = totalSubtotal12;
                    // ComprobantevSubtotal holds only the zero-rated and 12/15 bases, while
                    // SubSinImpuesto also adds the 5% and 8% bases. With bases 20, 90, 10 and 0,
                    // the subtotal is 110 and SubSinImpuesto is 120.
                    registro.ComprobantevSubtotal = TotalSubCero + totalSubtotal12;
                    registro.ComprobantevSubSinImpuesto = TotalSubCero + totalSubtotal12 + totalSubtotal5 + totalSubtotal8;
                    _context.SaveChanges();

                    // The generated id is passed back to the caller on the same model instance.
                    modelo.IdProformaCabecera = registro.IdProformaCabecera;
                    modelo.Exitoso = true;
                    return modelo;
                }
                // A null model produces a null result, not a failure model.
                return null;
            }
            catch (Exception e)
            {
                // Any exception reaches the caller.
                throw e;
            }
        }


        /// <summary>
        /// This create variant takes the user id as a parameter. It computes the header total and
        /// discount through CalcularTotalesItemsApi, classifies lines by the product's fixed tax
        /// instead of a dated tax, and does all of the work in one transaction. Errors come back as
        /// a failure model carrying the exception message rather than being thrown.
        /// </summary>
        public CotizacionModel CrearCotizacionApi(CotizacionModel modelo, long idUsuario)
        {
            // Compared against a product tax's Tarifa to recognise 12% lines.
            int IVA_PORCENTAJE_INT = 12;
            // Every SaveChanges in this method is part of this transaction. The header, the
            // sequence increment and the lines are committed together at 388 or discarded by the
            // rollback at 400.
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // The company is resolved from the given user id, not from the request identity.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                if (modelo != null)
                {
                    var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                    var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                    var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");

                    var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                    var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);
                    if (secuencia == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                        return modelo;
                    }

                    ProformaCabecera registro = new ProformaCabecera
                    {
                        FechaEmision = modelo.FechaEmision,
                        Descripcion = modelo.Descripcion,
                        FechaVencimiento = modelo.FechaEmision,
                        DireccionMatriz = Empresa.Direccion,
                        DireccionSucursal = Empresa.Direccion,
                        NumDocumento = modelo.NumDocumento,
                        Info1Direccion = modelo.Info1Direccion,
                        DiasCredito = modelo.DiasCredito,
                        CodVendedor = modelo.CodVendedor,
                        ComprobantevDescuentoTotal = modelo.TotalDescuento,
                        PorcentajeDescuento = modelo.PorcentajeDescuento,
                    };

                    if (Empresa != null && Empresa.IdEmpresa > 0)
                    {
                        registro.IdEmpresa = Empresa.IdEmpresa;
                    }

                    if (modelo.IdPersona > 0)
                    {
                        registro.IdPersona = persona.IdPersona;
                    }

                    registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;

                    if (modelo.IdFormaPago > 0)
                    {
                        registro.IdFormaPago = modelo.IdFormaPago;
                    }

                    registro.Info2Email = modelo.Info2Email;

                    // The number has the same nine-digit, zero-padded format as in
                    // CrearCotizacion.
                    registro.Secuencial = secuencia.SecuenciaDocumento.ToString("D9");

                    // These model totals are provisional. Steps 334 and 382–386 overwrite them.
                    registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                    registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                    registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                    registro.ComprobantevTotal = modelo.ComprobantevTotal;
                    registro.Activo = true;
                    registro.FechaCreacion = DateTime.Now;
                    // The audit name still comes from the request identity, whatever idUsuario was
                    // passed.
                    registro.UsuarioCreacion = _currentUser.Identity.Name;
                    _context.ProformaCabeceras.Add(registro);
                    _context.SaveChanges();

                    // Because the increment runs inside the transaction, a later rollback also
                    // restores the counter.
                    if (registro.IdProformaCabecera > 0)
                    {
                        secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                        _context.SaveChanges();
                    }

                    // Unlike CrearCotizacion, a discount here lowers SubTotal, while Total stays
                    // at the gross amount.
                    foreach (var item in modelo.Items)
                    {
                        ProformaDetalle detalleDocumento = new ProformaDetalle();
                        detalleDocumento.IdProformaCabecera = registro.IdProformaCabecera; ;
                        detalleDocumento.IdProducto = item.IdProducto;
                        detalleDocumento.Cantidad = item.Cantidad;
                        detalleDocumento.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                        detalleDocumento.Precio = item.Precio;
                        detalleDocumento.SubTotal = item.Cantidad * item.Precio;
                        detalleDocumento.Total = item.Cantidad * item.Precio;
                        detalleDocumento.DetalleDocumento = item.Descripcion;
                        detalleDocumento.Activo = true;
                        detalleDocumento.FechaCreacion = DateTime.Now;
                        detalleDocumento.UsuarioCreacion = _currentUser.Identity.Name;
                        if (item.Descuento > 0)
                        {
                            decimal ValDescuento = item.Cantidad * item.Precio * (item.Descuento) / 100;
                            detalleDocumento.ValorDescuento = ValDescuento;
                            detalleDocumento.Descuento = item.Descuento;
                            // Quantity 2 at price 50 with 10% stores ValorDescuento 10, SubTotal
                            // 90 and Total 100.
                            detalleDocumento.SubTotal = detalleDocumento.SubTotal - ValDescuento;
                        }
                        _context.ProformaDetalles.Add(detalleDocumento);
                    }
                    _context.SaveChanges();

                    // The totals are computed again from the request items, using the user id
                    // stored on the company row. A failed result is turned into an exception, so
                    // the catch rolls everything back.
                    DocumentoElectronicoTotalesRespuesta totalesItem = CalcularTotalesItemsApi(modelo.Items, Empresa.IdUsuario);
                    if (!totalesItem.Exitoso)
                    {
                        throw new Exception(totalesItem.Mensaje);
                    }

                    // The header total and total discount come from the per-item calculation, not
                    // from the model.
                    registro.ComprobantevTotal = totalesItem.TotalDocumentoElectronico;
                    registro.ComprobantevDescuentoTotal = totalesItem.TotalDescuento;


                    decimal totalImpuesto = 0;
                    decimal totalSubCero = 0;
                    decimal totalIvaDoce = 0;

                    // The lines are reloaded from the database so the stored Total and
                    // ValorDescuento can be used.
                    foreach (var item in _context.ProformaDetalles.Where(c => c.IdProformaCabecera == registro.IdProformaCabecera).ToList())
                    {
                        Producto producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

                        // Total holds the gross amount here, so discounted lines subtract
                        // ValorDescuento to get the net base.
                        if (item.Descuento > 0)
                        {
                            if (producto != null && (producto.Impuesto?.Tarifa ?? 0) > 0)
                            {
                                // Tax is charged only when the product's tax has a positive rate.
                                // A net of 90 at 15 adds 13.5.
                                totalImpuesto += (item.Total - item.ValorDescuento) * (item.Producto.Impuesto.Tarifa ?? 0) / 100;
                            }

                            // A rate of 12 or the name "IVA 15%" goes to the taxed bucket.
                            // Anything else goes to the zero bucket, including no-object products,
                            // products without a tax and missing products.
                            if ((producto?.Impuesto?.Tarifa ?? 0) == IVA_PORCENTAJE_INT || producto?.Impuesto?.Nombre == "IVA 15%")
                            {
                                totalIvaDoce += item.Total - item.ValorDescuento;
                            }
                            else
                            {

                                totalSubCero += item.Total - item.ValorDescuento;
                            }

                        }
                        else
                        {
                            if (producto != null && (producto.Impuesto?.Tarifa ?? 0) > 0)
                            {
                                // A line without a discount is taxed on its full Total.
                                totalImpuesto += item.Total * (item.Producto.Impuesto.Tarifa ?? 0) / 100;
                            }

                            if ((producto?.Impuesto?.Tarifa ?? 0) == IVA_PORCENTAJE_INT || producto?.Impuesto?.Nombre == "IVA 15%")
                            {
                                totalIvaDoce += item.Total;
                            }
                            else
                            {

                                totalSubCero += item.Total;
                            }
                        }
                    }
                    // Here ComprobantevSubtotal and SubSinImpuesto receive the same sum of both
                    // buckets.
                    registro.ComprobantevIvatotal = totalImpuesto;
                    registro.ComprobantevSubtotal0 = totalSubCero;
                    registro.ComprobantevSubtotal12 = totalIvaDoce;
                    registro.ComprobantevSubtotal = totalSubCero + totalIvaDoce;
                    registro.ComprobantevSubSinImpuesto = totalSubCero + totalIvaDoce;
                    _context.SaveChanges();
                    // The commit happens only after the final save, so the header, its lines and
                    // the sequence become visible together.
                    transaction.Commit();
                    modelo.IdProformaCabecera = registro.IdProformaCabecera;
                    modelo.Exitoso = true;
                    return modelo;
                }
                return null;
            }
            catch (Exception e)
            {
                // Logs the message, marks the model as failed and rolls back the header, the lines
                // and the sequence increment. A null model reaching this point would itself throw.
                _logger.Error(e.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                transaction.Rollback();
                return modelo;
            }
        }

        /// <summary>
        /// Lists active proformas of the signed-in user's company, with optional filters. The date,
        /// type and person filters run in the database, while the status filter runs in memory.
        /// Each result then gets its active lines loaded through one query per document and one
        /// product lookup per line.
        /// </summary>
        public IEnumerable<CotizacionModel> ListarDocumentosElectronicos(DateTime? fechaDesde, DateTime? fechaHasta, string estado, string tipoSeleccion, string codigo, long? idTipoDocumento = null, long? idPersona = null)
        {
            long IdUsuario = _currentUser.Identity.GetUserId<long>();
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            // The base query is scoped to active headers of the user's company.
            var query = _context.ProformaCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            // The date range is applied only when both bounds are given, comparing calendar days
            // inclusively.
            if (fechaDesde.HasValue && fechaHasta.HasValue)
            {
                query = query.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta);
            }

            // A code replaces the query with a fresh one from the table, so the date range is
            // dropped and only an exact Secuencial match remains. The type and person filters
            // below still apply. The placeholder text counts as no code.
            if (!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo")
            {
                query = _context.ProformaCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == codigo);
            }


            // Null or zero means no filter.
            if (idTipoDocumento != null && idTipoDocumento != 0)
            {
                query = query.Where(x => x.IdTipoDocumento == idTipoDocumento);
            }

            if (idPersona != null && idPersona != 0)
            {
                query = query.Where(x => x.IdPersona == idPersona);
            }

            // The projection runs in SQL. The result is sorted by registration day only, newest
            // first, so the order within one day is not set by this query.
            var datos = query.Select(x => new CotizacionModel
            {
                IdProformaCabecera = x.IdProformaCabecera,
                IdTipoDocumento = x.IdTipoDocumento,
                IdEmpresa = x.IdEmpresa,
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

                ComprobantevSubtotal5 = x.ComprobantevSubtotal5 ?? 0,
                ComprobantevSubtotal8 = x.ComprobantevSubtotal8 ?? 0,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                NumDocumento = x.NumDocumento,

                NombrePersona = x.Persona.Ruc + " " + x.Persona.RazonSocial,
                TipoDocumento = x.TipoDocumento.Nombre,
                DiasCredito = x.DiasCredito ?? 0,
                FechaRegistro = x.FechaCreacion.Value,



                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();





            // The status filter runs on the projected list in memory. An unrecognised value leaves
            // the list unchanged.
            if (!string.IsNullOrEmpty(tipoSeleccion))
            {
                switch (tipoSeleccion)
                {
                    case "Documentos Emitidos":
                        datos = datos.Where(x => x.DocAutorizado != null && x.DocAutorizado.Value == true && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;
                    case "Documentos Pendientes":
                        datos = datos.Where(x => (x.DocAutorizado == null || x.DocAutorizado.Value == false) && (!x.DocAnulado && !x.DocCobrado)).ToList();
                        break;
                    case "Documentos Anulados":
                        datos = datos.Where(x => x.DocAnulado).ToList();
                        break;
                    case "Documentos Cobrados":
                        datos = datos.Where(x => x.DocCobrado).ToList();
                        break;
                    case "Documentos Totales":
                        datos = datos.ToList();
                        break;
                }
            }





            // Each document's active lines are loaded with a separate query.
            foreach (var documento in datos)
            {
                foreach (var item in _context.ProformaDetalles.Where(x => x.IdProformaCabecera == documento.IdProformaCabecera && x.Activo == true).ToList())
                {

                    ItemCotizacionCabeceraModel itemModel = new ItemCotizacionCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    // A line whose product no longer exists is left out of the document's Items.
                    if (producto != null)
                    {
                        itemModel.IdProformaCabecera = item.IdProformaCabecera;
                        itemModel.IdProducto = item.IdProducto.Value;
                        // Convert.ToInt32 on a decimal rounds to the nearest even integer, so 2.5
                        // becomes 2 and 3.5 becomes 4.
                        itemModel.Cantidad = Convert.ToInt32(item.Cantidad);
                        itemModel.Precio = item.Precio;
                        itemModel.Descuento = item.Descuento;
                        itemModel.Subtotal = item.SubTotal;
                        itemModel.Total = item.Total;
                        itemModel.NombreProducto = producto.Nombre;
                        documento.Items.Add(itemModel);
                    }

                }
            }
            return datos;
        }


        /// <summary>
        /// Same filtering, projection and line loading as ListarDocumentosElectronicos, but driven
        /// by a filter model and an explicit user id. The result is wrapped in a view model, and
        /// the 5% and 8% subtotals are not projected.
        /// </summary>
        public ListarCotizacionesGeneradasViewModel ListarDocumentosElectronicosApi(FiltrosDocumentosElectronicosModel filtros, long idUsuario)
        {
            ListarCotizacionesGeneradasViewModel respuesta = new ListarCotizacionesGeneradasViewModel();
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa);

            var query = _context.ProformaCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            // Both bounds must be present for the date filter to apply.
            if (filtros.Desde != null && filtros.Hasta != null)
            {
                query = query.Where(x => DbFunctions.TruncateTime(x.FechaEmision) >= filtros.Desde && DbFunctions.TruncateTime(x.FechaEmision) <= filtros.Hasta);
            }

            if (!string.IsNullOrEmpty(filtros.Codigo) && filtros.Codigo != "Seleccione un codigo")
            {
                // As in the other list method, a code rebuilds the query and drops the date range.
                query = _context.ProformaCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa && x.Secuencial == filtros.Codigo);
            }


            if (filtros.IdTipoDocumento != null && filtros.IdTipoDocumento != 0)
            {
                query = query.Where(x => x.IdTipoDocumento == filtros.IdTipoDocumento);
            }

            if (filtros.IdPersona != null && filtros.IdPersona != 0)
            {
                query = query.Where(x => x.IdPersona == filtros.IdPersona);
            }

            // This runs in SQL and is sorted by registration day, newest first.
            respuesta.Cotizaciones = query.Select(x => new CotizacionModel
            {
                IdProformaCabecera = x.IdProformaCabecera,
                IdTipoDocumento = x.IdTipoDocumento,
                IdEmpresa = x.IdEmpresa,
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
                DiasCredito = x.DiasCredito ?? 0,
                FechaRegistro = x.FechaCreacion.Value,
                PorcentajeDescuento = x.PorcentajeDescuento,
                TotalDescuento = x.ComprobantevDescuentoTotal
            }).OrderByDescending(x => DbFunctions.TruncateTime(x.FechaRegistro)).ToList();



            // The in-memory status filter is the same as in ListarDocumentosElectronicos.
            if (!string.IsNullOrEmpty(filtros.TipoSeleccion))
            {
                switch (filtros.TipoSeleccion)
                {
                    case "Documentos Emitidos":
                        respuesta.Cotizaciones = respuesta.Cotizaciones.Where(x => x.DocAutorizado != null && x.DocAutorizado.Value == true && !x.DocAnulado && !x.DocCobrado).ToList();
                        break;
                    case "Documentos Pendientes":
                        respuesta.Cotizaciones = respuesta.Cotizaciones.Where(x => (x.DocAutorizado == null || x.DocAutorizado.Value == false) && (!x.DocAnulado && !x.DocCobrado)).ToList();
                        break;
                    case "Documentos Anulados":
                        respuesta.Cotizaciones = respuesta.Cotizaciones.Where(x => x.DocAnulado).ToList();
                        break;
                    case "Documentos Cobrados":
                        respuesta.Cotizaciones = respuesta.Cotizaciones.Where(x => x.DocCobrado).ToList();
                        break;
                    case "Documentos Totales":
                        respuesta.Cotizaciones = respuesta.Cotizaciones.ToList();
                        break;
                }
            }


            // Lines are filled per document, and a line with a missing product is skipped.
            foreach (var documento in respuesta.Cotizaciones)
            {
                foreach (var item in _context.ProformaDetalles.Where(x => x.IdProformaCabecera == documento.IdProformaCabecera && x.Activo == true).ToList())
                {

                    ItemCotizacionCabeceraModel itemModel = new ItemCotizacionCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    if (producto != null)
                    {
                        itemModel.IdProformaCabecera = item.IdProformaCabecera;
                        itemModel.IdProducto = item.IdProducto.Value;
                        itemModel.Cantidad = Convert.ToInt32(item.Cantidad);
                        itemModel.Precio = item.Precio;
                        itemModel.Descuento = item.Descuento;
                        itemModel.Subtotal = item.SubTotal;
                        itemModel.Total = item.Total;
                        itemModel.NombreProducto = producto.Nombre;
                        documento.Items.Add(itemModel);
                    }
                }
            }

            return respuesta;
        }





        /// <summary>
        /// Adds up the per-line results from CalcularSubtotalProducto by tax type. It gives the
        /// bases, IVA, total discount and document total that CrearCotizacionApi uses. Any
        /// exception turns into a failure response with a fixed message.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItemsApi(List<ItemCotizacionCabeceraModel> items, long idUsuario)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta respuesta = new DocumentoElectronicoTotalesRespuesta();
                // The company id, which CalcularSubtotalProducto needs for its product lookup, is
                // found from the user's active link.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);


                foreach (var item in items)
                {
                    // Each item's quantity, product, optional manual price and discount percentage
                    // become one subtotal request.
                    DocumentoElectronicoSubtotalesPeticion peticionItem = new DocumentoElectronicoSubtotalesPeticion
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.Descuento
                    };

                    // A line whose product tax matches none of the four known taxes returns an
                    // empty TipoImpuesto and zero amounts. It then falls into no case below and
                    // adds nothing.
                    var subtotalItem = CalcularSubtotalProducto(peticionItem, Empresa.IdEmpresa);
                    switch (subtotalItem.TipoImpuesto)
                    {
                        // For 12% and 15% lines, the discounted base and the IVA are added
                        // separately.
                        case "15%":
                        case "12%":
                            respuesta.SubtotalItemsMasIva += subtotalItem.SubtotalSinIva;
                            respuesta.SubtotalItemsIva += subtotalItem.SubtotalItemIva;
                            respuesta.TotalDescuento += subtotalItem.TotalDescuentoItem;
                            break;
                        // Zero-rated and no-object lines add their discounted SubtotalItem to
                        // their own bucket and their discount to the total discount.
                        case "0%":
                            respuesta.SubtotalItemsCeroIva += subtotalItem.SubtotalItem;
                            respuesta.TotalDescuento += subtotalItem.TotalDescuentoItem;
                            break;
                        case "NO":
                            respuesta.SubtotalItemsNoGrabaIva += subtotalItem.SubtotalItem;
                            respuesta.TotalDescuento += subtotalItem.TotalDescuentoItem;
                            break;
                    }
                    // Each line adds its net base plus IVA. A 15% line of 30 gross with 10%
                    // discount adds 27 + 4.05 + 0 = 31.05.
                    respuesta.TotalDocumentoElectronico += subtotalItem.SubtotalItem + subtotalItem.SubtotalItemIva + subtotalItem.SubtotalNoObjetoIva;
                }



                return respuesta;
            }
            catch (Exception e)
            {
                // The failure response reports only a generic message; the detail goes to the log.
                _logger.Error(e.Message);
                return new DocumentoElectronicoTotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al calcular totales de items seleccionados"
                };
            }
        }


        /// <summary>
        /// Metodo para calcular el subtotal del producto en base a la cantidad y al impuesto aplicado
        /// </summary>
        /// <param name="peticion">Modelo de la Cantidad, IdProducto y PrecioManual (opcional)</param>
        /// <returns></returns>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion peticion, long IdEmpresa)
        {

            // Divisor that turns a percentage discount into a fraction.
            int porcentajeDesc = 100;
            try
            {
                // The product comes from the catalog client for the company. A product not found
                // there leaves producto null, which throws at 726 and is caught below.
                ProductoModel producto = catalogosClient.GetProductos(IdEmpresa).FirstOrDefault(x => x.IdProducto == peticion.IdProducto);
                // The default 12% rate. Only IVA 15% products replace it with their stored rate.
                decimal IVA_PORCENTAJE_DECIMAL = 0.12m;

                decimal subtotalItemIva = 0m;
                decimal subtotalItem = 0m;
                decimal subtotalItemSinIva = 0m;
                decimal subtotalNoObjetoIva = 0m;


                // The discount stays nullable, so the discount step at 814 runs only when a
                // percentage was sent, even if it is zero.
                decimal? descuentoItem = (peticion.PorcentajeDescuento == null) ? null : peticion.PorcentajeDescuento;
                decimal descuentoItemMonto = 0m;
                decimal subtotalItemSinDescuento = 0m;
                string tipoImpuesto = "";

                Impuesto impuestoIva12 = _context.Impuestos.FirstOrDefault(x => x.Nombre == "IVA 12%");
                Impuesto impuestoIva15 = _context.Impuestos.FirstOrDefault(x => x.Nombre == "IVA 15%");
                Impuesto impuestoIva0 = _context.Impuestos.FirstOrDefault(x => x.Nombre == "IVA 0%");
                Impuesto impuestoIvaExento = _context.Impuestos.FirstOrDefault(x => x.Nombre == "NO OBJETO DE IVA");


                // A zero product id or a zero quantity skips all branches, so the response carries
                // zero amounts and an empty tax type.
                if (peticion.IdProducto > 0 && peticion.Cantidad > 0)
                {
                    var IdImpuesto = producto.IdImpuesto;
                    if (IdImpuesto == impuestoIva12.IdImpuesto || IdImpuesto == impuestoIva15.IdImpuesto)
                    {
                        // For IVA 15%, the stored Tarifa is converted to a fraction, for example
                        // 15 / 100 = 0.15. A null Tarifa makes the rate 0.
                        IVA_PORCENTAJE_DECIMAL = IdImpuesto == impuestoIva15.IdImpuesto ? (impuestoIva15.Tarifa ?? 0) / 100 : IVA_PORCENTAJE_DECIMAL;
                        // The request's manual price is used only when the product allows manual
                        // pricing and a price was sent. Otherwise the catalog price is used.
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subtotalItemSinIva = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subtotalItemSinIva = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subtotalItemSinIva = producto.Precio * peticion.Cantidad;
                        }
                        decimal subtotalItemSinIvaConDescuento = 0m;
                        // IVA is charged on the base after the discount.
                        if (peticion.PorcentajeDescuento > 0)
                        {
                            decimal PrecioProducto = (producto.PrecioManual == true) ? peticion.PrecioManual ?? producto.Precio : producto.Precio;
                            decimal PrecioXCantidad = PrecioProducto * peticion.Cantidad;
                            decimal DescuentoXCantidad = PrecioXCantidad * ((peticion.PorcentajeDescuento ?? 0) / 100);
                            // Price 10, quantity 3 and a 10% discount give 30 − 3 = 27, and 27 ×
                            // 0.15 = 4.05 IVA.
                            subtotalItemSinIvaConDescuento = (subtotalItemSinIva - DescuentoXCantidad) * IVA_PORCENTAJE_DECIMAL;
                        }
                        else
                        {
                            subtotalItemSinIvaConDescuento = (subtotalItemSinIva) * IVA_PORCENTAJE_DECIMAL;
                        }

                        subtotalItemIva = subtotalItemSinIvaConDescuento;
                        subtotalItem = subtotalItemSinIva;
                        subtotalItemSinDescuento = subtotalItemSinIva + subtotalItemSinIvaConDescuento;
                        // This label decides which bucket CalcularTotalesItemsApi adds the line
                        // to.
                        tipoImpuesto = IdImpuesto == impuestoIva15.IdImpuesto ? "15%" : "12%";

                    }else if (IdImpuesto == impuestoIva0.IdImpuesto)
                    {
                        // Zero-rated lines use the same price choice but get no IVA and no
                        // SubtotalSinIva.
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subtotalItem = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subtotalItem = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subtotalItem = producto.Precio * peticion.Cantidad;
                        }
                        tipoImpuesto = "0%";

                    }
                    else if (IdImpuesto == impuestoIvaExento.IdImpuesto)
                    {
                        if (producto.PrecioManual == true)
                        {
                            if (peticion.PrecioManual != null)
                            {
                                subtotalItem = peticion.PrecioManual.Value * peticion.Cantidad;
                            }
                            else
                            {
                                subtotalItem = producto.Precio * peticion.Cantidad;
                            }
                        }
                        else
                        {
                            subtotalItem = producto.Precio * peticion.Cantidad;
                        }

                        // "NO" marks a no-object line. Its amount goes to SubtotalItem, while
                        // SubtotalNoObjetoIva stays zero.
                        tipoImpuesto = "NO";
                    }
                }

                // The response is built with pre-discount amounts; the discount is subtracted
                // afterwards.
                DocumentoElectronicoSubtotalesRespuesta respuesta = new DocumentoElectronicoSubtotalesRespuesta()
                {
                    SubtotalItem = subtotalItem,
                    SubtotalItemIva = subtotalItemIva,

                    TipoImpuesto = tipoImpuesto,
                    SubtotalSinIva = subtotalItemSinIva,
                    SubtotalNoObjetoIva = subtotalNoObjetoIva
                };
                // The discount reduces SubtotalItem by a fraction of itself. For 10% on 30, the
                // fraction is 0.1, so 3 is subtracted, leaving 27, and TotalDescuentoItem is 3.
                if (descuentoItem != null)
                {

                    decimal DescuentoEntero = descuentoItem.Value / porcentajeDesc;
                    descuentoItemMonto = respuesta.SubtotalItem * DescuentoEntero;
                    respuesta.SubtotalItem = respuesta.SubtotalItem - descuentoItemMonto;
                    respuesta.TotalDescuentoItem = descuentoItemMonto;
                    // Only 12% and 15% lines have a positive SubtotalSinIva, so only they get the
                    // same amount subtracted from it.
                    if (subtotalItemSinIva > 0)
                    {

                        respuesta.SubtotalSinIva = respuesta.SubtotalSinIva - descuentoItemMonto;
                        respuesta.TotalDescuentoItem = descuentoItemMonto;
                    }
                }

                return respuesta;
            }
            catch (Exception e)
            {
                // Logs the message and returns an all-zero failure response.
                _logger.Error(e.Message);
                return new DocumentoElectronicoSubtotalesRespuesta()
                {
                    Exitoso = false,
                    Mensaje = "Error al obtener subtotal del producto."
                };
            }
        }




        /// <summary>
        /// Metodo para editar una cotizacion y sus items
        /// </summary>
        /// <param name="modelo">Modelo de la cotizacion</param>
        /// <param name="idUsuario">ID del usuario que realiza la peticion</param>
        /// <returns></returns>
        public CotizacionModel EditarDocumento(CotizacionModel modelo, long? idUsuario = null)
        {
            int IVA_PORCENTAJE_INT = 12;
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // Without an explicit id, the request identity's user id is used.
                long IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (modelo != null)
                {
                    var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                    var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

                    var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma" && c.DocumentoSri == true);

                    var unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                    // A document with no lines is rejected before any change is made.
                    if (modelo.Items.Count == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error, documento no posee items seleccionados.";
                        return modelo;
                    }

                    // The header is loaded by the model's id. If none exists, registro is null,
                    // the next line throws and the edit rolls back.
                    ProformaCabecera registro = _context.ProformaCabeceras.Find(modelo.IdProformaCabecera);
                    registro.FechaEmision = modelo.FechaEmision;
                    registro.Descripcion = modelo.Descripcion;
                    // As on creation, the due date is overwritten with the issue date.
                    registro.FechaVencimiento = modelo.FechaEmision;
                    registro.DireccionMatriz = Empresa.Direccion;
                    registro.DireccionSucursal = Empresa.Direccion;
                    registro.NumDocumento = modelo.NumDocumento;
                    registro.Info1Direccion = modelo.Info1Direccion;
                    registro.DiasCredito = modelo.DiasCredito;
                    registro.CodVendedor = modelo.CodVendedor;
                    registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                    registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                    if (Empresa != null && Empresa.IdEmpresa > 0)
                    {
                        registro.IdEmpresa = Empresa.IdEmpresa;
                    }

                    if (TipoDocumento.IdTipoDocumento > 0)
                    {
                        registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                    }

                    if (modelo.IdPersona > 0)
                    {
                        registro.IdPersona = persona.IdPersona;
                    }

                    if (modelo.IdFormaPago > 0)
                    {
                        registro.IdFormaPago = modelo.IdFormaPago;
                    }

                    registro.Info2Email = modelo.Info2Email;

                    // The model's totals are stored first as provisional values. The buckets are
                    // recomputed at 1044–1049, but ComprobantevTotal keeps the caller's value.
                    registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                    registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                    registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                    registro.ComprobantevTotal = modelo.ComprobantevTotal;
                    registro.Activo = true;
                    registro.FechaModificacion = DateTime.Now;
                    registro.UsuarioModificacion = _currentUser.Identity.Name;
                    _context.SaveChanges();

                    // Positive ids in the request are the existing lines to keep.
                    var idsDetalle = modelo.Items.Where(x => x.IdProformaDetalle > 0).Select(c => c.IdProformaDetalle).ToList();

                    // Any line of this header whose id was not sent is soft-deleted by clearing
                    // Activo and stamping deletion data. Lines that were already inactive are
                    // stamped again.
                    foreach (var item in _context.ProformaDetalles.Where(x => !idsDetalle.Contains(x.IdProformaDetalle) && x.IdProformaCabecera == registro.IdProformaCabecera).ToList())
                    {
                        item.Activo = false;
                        item.FechaEliminacion = DateTime.Now;
                        item.UsuarioEliminacion = _currentUser.Identity.Name;
                    }
                    _context.SaveChanges();

                    decimal TotalImpuesto = 0;

                    decimal totalIvaCero = 0;
                    decimal totalIva15 = 0;

                    decimal TotalSubCero = 0;
                    decimal TotalSubNoGravaIva = 0;



                    // Lines are inserted or updated in place. An id of zero or an unknown id makes
                    // Find return null, so a new line is created.
                    foreach (var item in modelo.Items)
                    {
                        var detalleProforma = _context.ProformaDetalles.Find(item.IdProformaDetalle);
                        if (detalleProforma == null)
                        {
                            detalleProforma = new ProformaDetalle();
                            detalleProforma.IdProformaCabecera = registro.IdProformaCabecera; ;
                            detalleProforma.IdProducto = item.IdProducto;
                            detalleProforma.Cantidad = item.Cantidad;
                            detalleProforma.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                            // The product's own unit replaces the default "Unidad" whenever a
                            // product is set.
                            if (item.IdProducto > 0)
                            {
                                var producto = _context.Productos.Find(item.IdProducto);
                                detalleProforma.IdUnidadMedida = producto.UnidadMedida.IdUnidadMedida;
                            }
                            detalleProforma.Precio = item.Precio;
                            detalleProforma.SubTotal = item.Cantidad * item.Precio;
                            detalleProforma.Total = item.Cantidad * item.Precio;
                            detalleProforma.DetalleDocumento = item.Descripcion;
                            detalleProforma.Activo = true;
                            detalleProforma.FechaCreacion = DateTime.Now;
                            detalleProforma.UsuarioCreacion = _currentUser.Identity.Name;
                            // As in CrearCotizacionApi, the discount lowers SubTotal and Total
                            // stays gross.
                            if (item.Descuento > 0)
                            {
                                decimal ValDescuento = item.Cantidad * item.Precio * (item.Descuento) / 100;
                                detalleProforma.ValorDescuento = ValDescuento;
                                detalleProforma.Descuento = item.Descuento;
                                detalleProforma.SubTotal = detalleProforma.SubTotal - ValDescuento;
                            }

                            _context.ProformaDetalles.Add(detalleProforma);
                        }
                        else
                        {
                            detalleProforma.IdProducto = item.IdProducto;
                            detalleProforma.Cantidad = item.Cantidad;
                            detalleProforma.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                            if (item.IdProducto > 0)
                            {
                                var producto = _context.Productos.Find(item.IdProducto);
                                detalleProforma.IdUnidadMedida = producto.UnidadMedida.IdUnidadMedida;
                            }
                            detalleProforma.Precio = item.Precio;
                            detalleProforma.SubTotal = item.Cantidad * item.Precio;
                            detalleProforma.Total = item.Cantidad * item.Precio;
                            detalleProforma.DetalleDocumento = item.Descripcion;
                            detalleProforma.Activo = true;
                            detalleProforma.FechaModificacion = DateTime.Now;
                            detalleProforma.UsuarioModificacion = _currentUser.Identity.Name;
                            // The discount fields are cleared first, so an updated line that no
                            // longer has a discount is not left with the old one.
                            detalleProforma.Descuento = detalleProforma.ValorDescuento = 0;
                            if (item.Descuento > 0)
                            {
                                decimal ValDescuento = item.Cantidad * item.Precio * (item.Descuento) / 100;
                                detalleProforma.ValorDescuento = ValDescuento;
                                detalleProforma.Descuento = item.Descuento;
                                detalleProforma.SubTotal = detalleProforma.SubTotal - ValDescuento;
                            }
                        }
                    }
                    _context.SaveChanges();

                    // Only active lines count, which leaves out the ones soft-deleted above.
                    foreach (var item in _context.ProformaDetalles.Where(c => c.IdProformaCabecera == registro.IdProformaCabecera && c.Activo == true).ToList())
                    {
                        Producto producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

                        // A header-level percentage also sends lines down the discount path. Such
                        // lines subtract their own ValorDescuento, which is 0 when the line itself
                        // has no discount.
                        if (registro.PorcentajeDescuento > 0 || item.Descuento > 0)
                        {
                            if ((producto?.Impuesto?.Tarifa ?? 0) > 0)
                            {
                                // A net of 90 at rate 15 adds 13.5 to TotalImpuesto.
                                TotalImpuesto += (item.Total - item.ValorDescuento) * (item.Producto.Impuesto.Tarifa ?? 0) / 100;
                            }

                            // Lines at rate 12 or named "IVA 15%" go to the taxed bucket. Other
                            // taxes are matched by name, so a tax such as a 5% one adds IVA above
                            // but falls into no subtotal bucket.
                            if ((producto?.Impuesto?.Tarifa ?? 0) == IVA_PORCENTAJE_INT || producto?.Impuesto?.Nombre == "IVA 15%")
                            {
                                totalIva15 += item.Total - item.ValorDescuento;
                            }
                            else if(item.Producto.Impuesto.Nombre == "NO OBJETO DE IVA")
                            {
                                TotalSubNoGravaIva += item.Total - item.ValorDescuento;
                            }else if (item.Producto.Impuesto.Nombre == "IVA 0%")
                            {
                                TotalSubCero += item.Total - item.ValorDescuento;
                            }

                        }
                        else
                        {
                            if ((producto?.Impuesto?.Tarifa ?? 0) > 0)
                            {
                                TotalImpuesto += (item.Total) * (item.Producto.Impuesto.Tarifa ?? 0) / 100;
                            }

                            if ((producto?.Impuesto?.Tarifa ?? 0) == IVA_PORCENTAJE_INT || producto?.Impuesto?.Nombre == "IVA 15%")
                            {
                                totalIva15 += item.Total;
                            }else if (item.Producto.Impuesto.Nombre == "NO OBJETO DE IVA")
                            {
                                TotalSubNoGravaIva += item.Total ;
                            }
                            else if (item.Producto.Impuesto.Nombre == "IVA 0%")
                            {
                                TotalSubCero += item.Total;
                            }

                        }
                    }
                    // The 12/15 sum is stored in ComprobantevSubtotal12, and the no-object sum in
                    // its own column.
                    registro.ComprobantevIvatotal = TotalImpuesto;
                    registro.ComprobantevSubtotal0 = TotalSubCero;
                    registro.ComprobantevSubtotalNoIva = TotalSubNoGravaIva;
                    registro.ComprobantevSubtotal12 = totalIva15;
                    registro.ComprobantevSubtotal = TotalSubCero + totalIva15 + TotalSubNoGravaIva;
                    // totalIvaCero stays at zero, so this value equals ComprobantevSubtotal.
                    registro.ComprobantevSubSinImpuesto = TotalSubCero + totalIva15 + TotalSubNoGravaIva - totalIvaCero;
                    _context.SaveChanges();

                    modelo.IdProformaCabecera = registro.IdProformaCabecera;
                    modelo.Exitoso = true;
                    // The commit follows the last save, so the header, line and deletion changes
                    // are applied together.
                    transaction.Commit();

                    return modelo;
                }
                return null;
            }
            catch (Exception e)
            {
                // Logs the message, returns the model marked as failed with that message, and
                // rolls back every change made in this edit.
                _logger.Error(e.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = e.Message;
                transaction.Rollback();
                return modelo;
            }
        }
    }
}
