/*
 * Edits an electronic invoice that has not been authorized, and soft-deletes single invoice lines.
 * EditarDocumento validates the incoming model, copies its fields onto the stored header and
 * saves. It then deactivates stored lines the request no longer lists, creates or updates the
 * lines it does list, and rebuilds the header's subtotals, taxes and total from the active lines
 * read back from the database. Both methods use the class's shared _context, _currentUser and
 * _logger, and each wraps its writes in its own database transaction.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.General;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using RestSharp;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Xml.Serialization;
using ApoloData;
using NLog;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Mvc;
using System.Web;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {

        /// <summary>
        /// Returns null for a null model, and the caller's model with Exitoso false and a Mensaje
        /// when validation fails. On success it returns the same model with IdDocumentoCabecera set
        /// and Exitoso true. Exceptions are logged, rolled back and rethrown. When idUsuario is
        /// given, it replaces the signed-in user's id for finding the company.
        /// </summary>
        public DocumentoElectronicoModel EditarDocumento(DocumentoElectronicoModel modelo, long? idUsuario = null)
        {
            // The transaction is opened before validation so that the several SaveChanges calls
            // below are committed or rolled back together.
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // Loaded on every call, because the totals loop compares product taxes against
                // _impuestos.IdImpuestoNoIva.
                _impuestos = listaImpuestos.getIdImpuestos();
                if (modelo != null)
                {
                    // A null discount percentage becomes 0 before it is copied to
                    // registro.PorcentajeDescuento.
                    if (modelo.PorcentajeDescuento == null)
                    {
                        modelo.PorcentajeDescuento = 0;
                    }
                    // default(DateTime) is 0001-01-01, the value an unset date keeps, so it is
                    // treated as missing.
                    if (modelo.FechaEmision == default(DateTime))
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Verifique que la fecha de emisión sea correcta.";
                        return modelo;
                    }
                    if (modelo.DiasCredito == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Verifique que los días de crédito sean correctos.";
                        return modelo;
                    }
                    // IdFormaPago is nullable, so both null and values of zero or less are
                    // rejected.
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
                    // At least one line is required. Items being null throws and ends in the catch
                    // block.
                    if (modelo.Items.Count == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Factura debe tener al menos un item agregado.";
                        return modelo;
                    }
                    // Find looks the header up by primary key. If no header has that id, registro
                    // is null and the DocAutorizado check throws.
                    var registro = _context.DocumentoCabecera.Find(modelo.IdDocumentoCabecera);

                    // An authorized header is not edited. The caller gets a new model that carries
                    // only the failure message, not its own data.
                    if (registro.DocAutorizado == true)
                    {
                        return new DocumentoElectronicoModel()
                        {
                            Exitoso = false,
                            Mensaje = "Documento no apto para editar."
                        };
                    }


                    // Without an explicit idUsuario, the current identity's user id is read as a
                    // long.
                    var IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : (long)idUsuario;
                    var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                    var objetoPersona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);

                    var objetoEmpresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                    // The document type and unit of measure are found by fixed names. Their ids
                    // are read unconditionally below, so matching active rows must exist.
                    var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true);
                    var objUnidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");
                    registro.FechaEmision = modelo.FechaEmision;
                    registro.Descripcion = modelo.Descripcion;
                    // The due date is set to the emission date, not derived from DiasCredito.
                    registro.FechaVencimiento = modelo.FechaEmision;
                    registro.DireccionMatriz = objetoEmpresa.Direccion;
                    registro.DireccionSucursal = objetoEmpresa.Direccion;
                    registro.NumDocumento = modelo.NumDocumento;
                    registro.Info1Direccion = modelo.Info1Direccion;
                    registro.DiasCredito = modelo.DiasCredito;
                    registro.CodVendedor = modelo.CodVendedor;
                    // Every edit clears all four flags, so a saved edit leaves the document not
                    // generated, not signed, not sent and not authorized.
                    registro.DocFirmado = false;
                    registro.DocAutorizado = false;
                    registro.DocEnviar = false;
                    registro.DocXmlGenerado = false;
                    registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
                    registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
                    if (objetoEmpresa != null && objetoEmpresa.IdEmpresa > 0)
                    {
                        registro.IdEmpresa = objetoEmpresa.IdEmpresa;
                    }
                    if (tipoDocumento.IdTipoDocumento > 0)
                    {
                        registro.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                    }
                    if (modelo.IdPersona > 0)
                    {
                        registro.IdPersona = objetoPersona.IdPersona;
                    }
                    if (modelo.IdFormaPago != null && modelo.IdFormaPago > 0)
                    {
                        registro.IdFormaPago = modelo.IdFormaPago;
                    }
                    registro.Info2Email = modelo.Info2Email;
                    // These totals come from the client, but the recomputation after the line
                    // updates overwrites them with values built from the stored lines.
                    registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                    registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                    registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                    registro.ComprobantevTotal = modelo.ComprobantevTotal;
                    registro.Activo = true;
                    registro.FechaModificacion = DateTime.Now;
                    registro.UsuarioModificacion = _currentUser.Identity.Name;
                    // The header is saved before the lines, so its changes persist even if a later
                    // step only reads it back.
                    _context.SaveChanges();
                    // Collects the ids of the lines the client kept. New lines have a null or zero
                    // id and are left out.
                    var idsDetalle = modelo.Items.Where(x => (x.IdDocumentoDetalle ?? 0) > 0).Select(c => c.IdDocumentoDetalle).ToList();
                    foreach (var item in _context.DocumentoDetalles.Where(x => !idsDetalle.Contains(x.IdDocumentoDetalle) && x.IdDocumentoCabecera == registro.IdDocumentoCabecera).ToList())
                    {
                        item.Activo = false;
                        item.FechaEliminacion = DateTime.Now;
                        item.UsuarioEliminacion = _currentUser.Identity.Name;
                    }

                    _context.SaveChanges();
                    // Each request line either updates the stored line with its id or becomes a
                    // new line of this header, always with the "Unidad" unit of measure.
                    foreach (var item in modelo.Items)
                    {
                        var itemBd = _context.DocumentoDetalles.Find(item.IdDocumentoDetalle);
                        if (itemBd == null)
                        {
                            itemBd = new DocumentoDetalle();

                            itemBd.IdDocumentoCabecera = registro.IdDocumentoCabecera;
                            itemBd.IdProducto = item.IdProducto;
                            itemBd.Cantidad = item.Cantidad;
                            itemBd.IdUnidadMedida = objUnidadMedida.IdUnidadMedida;
                            itemBd.Precio = item.Precio;
                            // SubTotal is quantity times price. Total equals it unless a positive
                            // percentage discount applies. Example: Cantidad 3, Precio 10 and
                            // Descuento 5 give SubTotal 30, ValorDescuento 1.5 and Total 28.5.
                            itemBd.SubTotal = item.Cantidad * item.Precio;
                            itemBd.Total = (item.Cantidad * item.Precio);
                            itemBd.DetalleDocumento = item.Descripcion;
                            itemBd.Activo = true;
                            itemBd.FechaCreacion = DateTime.Now;
                            itemBd.UsuarioCreacion = _currentUser.Identity.Name;
                            if (item.Descuento > 0)
                            {
                                decimal valorDescuento = ((item.Cantidad * item.Precio) * item.Descuento) / 100;
                                itemBd.ValorDescuento = valorDescuento;
                                itemBd.Descuento = item.Descuento;
                                itemBd.Total = itemBd.SubTotal - valorDescuento;
                            }
                            _context.DocumentoDetalles.Add(itemBd);
                        }
                        else
                        {
                            // An existing line is reactivated (Activo true) even if it had been
                            // soft-deleted earlier.
                            itemBd.IdProducto = item.IdProducto;
                            itemBd.Cantidad = item.Cantidad;
                            itemBd.IdUnidadMedida = objUnidadMedida.IdUnidadMedida;
                            itemBd.Precio = item.Precio;
                            itemBd.SubTotal = item.Cantidad * item.Precio;
                            itemBd.Total = (item.Cantidad * item.Precio);
                            itemBd.DetalleDocumento = item.Descripcion;
                            itemBd.Activo = true;
                            itemBd.FechaModificacion = DateTime.Now;
                            itemBd.UsuarioModificacion = _currentUser.Identity.Name;
                            if (item.Descuento > 0)
                            {
                                decimal valorDescuento = ((item.Cantidad * item.Precio) * item.Descuento) / 100;
                                itemBd.ValorDescuento = valorDescuento;
                                itemBd.Descuento = item.Descuento;
                                itemBd.Total = itemBd.SubTotal - valorDescuento;
                            }
                        }

                    }
                    // The new lines must be saved here because the totals loop queries the
                    // database, which would not return lines that were only added to the context.
                    _context.SaveChanges();

                    // One tax base and one IVA accumulator per rate. The "12" pair also collects
                    // 15% lines.
                    decimal comprobantevIvatotal = 0, comprobantevIvatotali5 = 0, comprobantevSubtotal0 = 0, comprobantevSubtotalNoIva = 0, comprobantevSubtotaliv12 = 0, comprobantevSubtotaliv5 = 0;
                    decimal comprobantevIvatotali8 = 0, comprobantevSubtotaliv8 = 0;

                    // The tax rows are matched by their fixed names. The 8% lookup is the only one
                    // that does not filter on Activo.
                    var impuestosIva = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                    var impuestosIva12 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 12%");
                    var impuestosIva15 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 15%");
                    var impuestosIva5 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 5%");
                    var impuestosIva8 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 8%");

                    // Totals are rebuilt only from the header's active lines as stored after the
                    // saves above.
                    foreach (var item in _context.DocumentoDetalles.Where(c => c.IdDocumentoCabecera == registro.IdDocumentoCabecera && c.Activo).ToList())
                    {

                        var BDProducto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                        // Takes the first active dated tax of the product whose start and end
                        // dates, compared by day only, include the emission date. It is null when
                        // none matches, and then the line joins none of the 12/15, 5 or 8 buckets.
                        var impuestoByDate = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo && x.IdProducto == item.IdProducto && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision) && DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

                        // A null discount value is set to 0 so the base subtractions below cannot
                        // produce null.
                        item.ValorDescuento = item.ValorDescuento ?? 0;
                        if ((impuestoByDate?.IdImpuesto) == impuestosIva12.IdImpuesto || (impuestoByDate?.IdImpuesto) == impuestosIva15.IdImpuesto)
                        {
                            // ?? binds looser than minus, so the base is (SubTotal -
                            // ValorDescuento) ?? 0 and Tarifa is a percentage. Example: SubTotal
                            // 30, discount 1.5 and Tarifa 15 add 28.5 to the base and 4.275 to the
                            // IVA.
                            comprobantevSubtotaliv12 += item.SubTotal - item.ValorDescuento ?? 0;
                            comprobantevIvatotal += (((item.SubTotal - item.ValorDescuento) ?? 0) * ((impuestoByDate.Tarifa ?? 0))) / 100;
                        }
                        if ((impuestoByDate?.IdImpuesto) == impuestosIva5.IdImpuesto)
                        {
                            comprobantevSubtotaliv5 += item.SubTotal - item.ValorDescuento ?? 0;
                            comprobantevIvatotali5 += (((item.SubTotal - item.ValorDescuento) ?? 0) * ((impuestoByDate.Tarifa ?? 0))) / 100;
                        }
                        if ((impuestoByDate?.IdImpuesto) == impuestosIva8.IdImpuesto)
                        {
                            comprobantevSubtotaliv8 += item.SubTotal - item.ValorDescuento ?? 0;
                            comprobantevIvatotali8 += (((item.SubTotal - item.ValorDescuento) ?? 0) * ((impuestoByDate.Tarifa ?? 0))) / 100;
                        }
                        // The 0% and no-IVA buckets are chosen from the product's own IdImpuesto,
                        // not from the dated tax, and are checked separately from the dated
                        // buckets.
                        if (BDProducto.IdImpuesto == impuestosIva.IdImpuesto)
                        {
                            comprobantevSubtotal0 += item.SubTotal - item.ValorDescuento ?? 0;
                        }
                        if (BDProducto.IdImpuesto == _impuestos.IdImpuestoNoIva)
                        {
                            comprobantevSubtotalNoIva += item.SubTotal - item.ValorDescuento ?? 0;
                        }
                    }
                    registro.ComprobantevIvatotal = comprobantevIvatotal;
                    registro.ComprobantevIvatotalIva5 = comprobantevIvatotali5;
                    registro.ComprobantevSubtotal0 = comprobantevSubtotal0;
                    registro.ComprobantevSubtotalNoIva = comprobantevSubtotalNoIva;
                    registro.ComprobantevSubtotal12 = comprobantevSubtotaliv12;
                    registro.ComprobantevSubtotal5 = comprobantevSubtotaliv5;
                    registro.ComprobantevIvatotalIva8 = comprobantevIvatotali8;
                    registro.ComprobantevSubtotalIva8 = comprobantevSubtotaliv8;
                    // The subtotal and the amount without tax are both the sum of the five bases.
                    // The total adds the three IVA amounts. Example: a 28.5 base at 15% plus 10 at
                    // 0% gives subtotal 38.5 and total 42.775.
                    registro.ComprobantevSubtotal = comprobantevSubtotal0 + comprobantevSubtotaliv12 + comprobantevSubtotalNoIva + comprobantevSubtotaliv5 + comprobantevSubtotaliv8;
                    registro.ComprobantevSubSinImpuesto = (comprobantevSubtotal0 + comprobantevSubtotaliv12 + comprobantevSubtotalNoIva + comprobantevSubtotaliv5 + comprobantevSubtotaliv8);
                    registro.ComprobantevTotal = registro.ComprobantevSubtotal + comprobantevIvatotal + comprobantevIvatotali5 + comprobantevIvatotali8;
                    _context.SaveChanges();
                    modelo.IdDocumentoCabecera = registro.IdDocumentoCabecera;
                    modelo.Exitoso = true;
                    // The commit happens only after the recomputed totals are saved, so an
                    // exception at any earlier step undoes the header and line changes together.
                    transaction.Commit();
                    return modelo;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged, the transaction is undone, and the exception is
                // passed on to the caller.
                _logger.Error(ex);
                transaction.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Soft-deletes one detail line by id: it sets Activo false and stamps the deletion date
        /// and user. The header totals are not recomputed here. Errors come back in the response,
        /// with Exitoso false and a Mensaje, instead of being thrown.
        /// </summary>
        public ModeloBaseRespuesta EliminarItemDocumento(long id)
        {
            var transaction = _context.Database.BeginTransaction();
            var modeloRespuesta = new ModeloBaseRespuesta();
            try
            {
                var itemBd = _context.DocumentoDetalles.Find(id);
                if (itemBd != null)
                {
                    itemBd.FechaEliminacion = DateTime.Now;
                    itemBd.Activo = false;
                    itemBd.UsuarioEliminacion = _currentUser.Identity.Name;
                    _context.SaveChanges();
                    // On success the response is returned exactly as constructed, with no fields
                    // set here.
                    transaction.Commit();
                    return modeloRespuesta;
                }
                else
                {
                    modeloRespuesta.Exitoso = false;
                    modeloRespuesta.Mensaje = "No se encontro item.";
                    return modeloRespuesta;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The same message is returned to the caller
                // after the rollback.
                _logger.Error(ex.Message);
                modeloRespuesta.Exitoso = false;
                modeloRespuesta.Mensaje = ex.Message;
                transaction.Rollback();
                return modeloRespuesta;
            }
        }
    }
}
