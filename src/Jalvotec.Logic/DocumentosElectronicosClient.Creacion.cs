/*
 * Creates an invoice-type electronic document from a submitted model inside one database
 * transaction. It validates the model, then looks up the user's company and the matching
 * establishment, point of sale and document sequence. It inserts the header, advances the
 * sequence, optionally stores the configured additional-information fields, and inserts one detail
 * line per item with its percentage discount. It then re-reads the saved lines, recomputes tax
 * bases and tax amounts per line from date-bound tax records, and writes them back to the header
 * before committing. It shares `_context`, `_currentUser`, `_logger`, `_impuestos` and
 * `listaImpuestos` with the rest of the partial class, and it reports problems through `Exitoso`
 * and `Mensaje` instead of throwing.
 */
using AgricolaData.Entities;
using Base.Infraestructure.Data;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        #region "Acciones en la Base de Datos"
        /// <summary>
        /// Returns the same model instance that was passed in. On success `IdDocumentoCabecera`
        /// carries the new header key; on failure `Exitoso` is false and `Mensaje` explains why.
        /// When `idUsuario` is null, the user id is taken from the current identity.
        /// </summary>
        public DocumentoElectronicoModel CrearDocumento(DocumentoElectronicoModel modelo, long? idUsuario = null)
        {
            // The transaction covers every SaveChanges call below, so the header, the sequence
            // increment, the additional info and the detail lines are committed together or rolled
            // back together in the catch block.
            DbContextTransaction dbTran = _context.Database.BeginTransaction();
            try
            {
                // The model starts out as valid. The date, payment-form, person and item checks
                // append to `Mensaje` and are reported together, while the checks between them
                // return at once with only their own message.
                modelo.Exitoso = true;
                modelo.Mensaje = "";
                // A null discount percentage is stored as 0 on the header.
                if (modelo.PorcentajeDescuento is null)
                {
                    modelo.PorcentajeDescuento = 0;
                }

                // `new DateTime()` is `DateTime.MinValue`, which is the value of an emission date
                // that was never set.
                if (modelo.FechaEmision == new DateTime())
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta. ";
                }

                // `IdFormaPago` is nullable, so this only catches an explicit 0. A null value
                // passes here and is rejected by the check further down, which returns at once.
                if (modelo.IdFormaPago == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Debe de seleccionar una forma de Pago.";
                }

                // Zero or negative credit days return immediately and replace any text gathered so
                // far. For example, a missing date together with 0 days yields only the
                // credit-days message.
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

                if (modelo.IdEstablecimiento == null || modelo.IdEstablecimiento <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que el establecimiento sea el correcto.";
                    return modelo;
                }
                if (modelo.IdPuntoVenta == null || modelo.IdPuntoVenta <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que el punto de venta sea el correcto.";
                    return modelo;
                }

                if (modelo.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Verifique que la Persona este activa/registrado en el catalogo de portafolios. ";
                }

                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Factura debe tener al menos un item agregado. ";
                }


                // Returns the combined messages from the date, payment-form, person and item
                // checks.
                if (!modelo.Exitoso)
                {
                    return modelo;
                }

                // An explicit `idUsuario` lets the caller create the document without relying on
                // the signed-in identity.
                long IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : idUsuario.Value;
                // The first active company link for the user supplies the `IdEmpresa` that scopes
                // the company, establishment, point-of-sale and sequence lookups.
                UsuariosxEmpresa? usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                if (modelo == null)
                {
                    return null;
                }

                Persona persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdPersona == modelo.IdPersona);
                Empresa? empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                // The document type is the active record named "Factura" and flagged as an SRI
                // document. Its id selects both the sequence and the additional-info
                // configuration.
                TipoDocumento? tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true && c.Nombre == "Factura" && c.DocumentoSri == true);
                // This active "Unidad" unit of measure is assigned to every detail line.
                UnidadMedida? unidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo == true && c.Nombre == "Unidad");
                Establecimiento establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                PuntoVenta puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdEmpresa == empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
                // The sequence must match the company, document type, establishment and point of
                // sale all at once.
                SecuenciaDocumentos secuenciador = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresa.IdEmpresa && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);



                // A lookup that finds nothing ends the call with its own message before anything
                // is written.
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

                if (secuenciador == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }

                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                // The header copies most values from the model. Its tax subtotals and total are
                // overwritten later from the saved lines. `Secuencial` joins the establishment
                // code, the point-of-sale code and the current sequence zero-padded to nine digits
                // with "D9"; for example, codes "001" and "002" with sequence 45 give
                // "001-002-000000045". Both address fields take the company address.
                DocumentoCabecera documentoCabecera = new DocumentoCabecera
                {
                    FechaEmision = modelo.FechaEmision,
                    Descripcion = modelo.Descripcion,
                    FechaVencimiento = modelo.FechaVencimiento,
                    DireccionMatriz = empresa.Direccion,
                    DireccionSucursal = empresa.Direccion,
                    NumDocumento = modelo.NumDocumento,
                    Info1Direccion = modelo.Info1Direccion,
                    DiasCredito = modelo.DiasCredito,
                    CodVendedor = modelo.CodVendedor,
                    DocFirmado = false,
                    DocAutorizado = false,
                    DocEnviar = false,
                    DocXmlGenerado = false,
                    IdRegimen = empresa.IdRegimen == null ? null : empresa.IdRegimen,
                    IdEmpresa = empresa != null && empresa.IdEmpresa > 0 ? empresa.IdEmpresa : null,
                    IdTipoDocumento = tipoDocumento.IdTipoDocumento > 0 ? tipoDocumento.IdTipoDocumento : 0,
                    IdPersona = modelo.IdPersona > 0 ? persona.IdPersona : 0,
                    IdFormaPago = modelo.IdFormaPago != null && modelo.IdFormaPago > 0 ? modelo.IdFormaPago : null,
                    IdEstablecimiento = establecimiento.IdEstablecimiento > 0 ? establecimiento.IdEstablecimiento : null,
                    IdPuntoVenta = puntoVenta != null && puntoVenta.IdPuntoVenta > 0 ? puntoVenta.IdPuntoVenta : null,
                    ComprobantevSubtotalNoIva = modelo.ComprobantevSubtotalNoIva != null && modelo.ComprobantevSubtotalNoIva > 0 ? modelo.ComprobantevSubtotalNoIva : null,
                    ComprobantevDescuentoTotal = modelo.TotalDescuento,
                    Info2Email = modelo.Info2Email,
                    Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuenciador.SecuenciaDocumento.ToString("D9"),
                    ClaveAccesoXML = modelo.ClaveAccesoXML,
                    ComprobantevSubtotal = modelo.ComprobantevSubtotal,
                    ComprobantevIvatotal = modelo.ComprobantevIvatotal,
                    ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0,
                    ComprobantevTotal = modelo.ComprobantevTotal,
                    PorcentajeDescuento = modelo.PorcentajeDescuento,
                    Activo = true,
                    FechaCreacion = DateTime.Now,
                    UsuarioCreacion = "SYSTEM"

                };

                // SaveChanges lets the database assign `IdDocumentoCabecera`, which the sequence
                // increment, additional info and detail lines all depend on.
                _context.DocumentoCabecera.Add(documentoCabecera);
                _context.SaveChanges();

                // The sequence advances only once a header key exists. Because this runs inside
                // the transaction, a later rollback also undoes the increment.
                if (documentoCabecera.IdDocumentoCabecera > 0)
                {
                    secuenciador.SecuenciaDocumento++;
                    _context.SaveChanges();
                }

                var descuentoTotal = 0.00M;
                // The first active additional-info configuration for this document type and
                // company is used. If there is none, no additional-info row is written.
                var informacionAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo == true && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento && c.IdEmpresa == empresa.IdEmpresa);

                if (informacionAdicional != null)
                {
                    var camposInformacion = new CabeceraCamposInformacionAdicional
                    {
                        IdCabecera = documentoCabecera.IdDocumentoCabecera,
                        IdTipoDocumento = tipoDocumento.IdTipoDocumento,
                        IdCamposInformacionAdicional = informacionAdicional.IdCamposInformacionAdicional,
                        Activo = true,
                        FechaCreacion = DateTime.Now,
                        UsuarioCreacion = "SYSTEM"
                    };

                    // Each of the ten content slots is copied from the model only when its
                    // configured name is non-empty; otherwise that slot is left unset.
                    if (informacionAdicional.NombreInformacionAdicional_1 != null && informacionAdicional.NombreInformacionAdicional_1 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_1 = modelo.InformacionAdicional_1;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_2 != null && informacionAdicional.NombreInformacionAdicional_2 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_2 = modelo.InformacionAdicional_2;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_3 != null && informacionAdicional.NombreInformacionAdicional_3 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_3 = modelo.InformacionAdicional_3;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_4 != null && informacionAdicional.NombreInformacionAdicional_4 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_4 = modelo.InformacionAdicional_4;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_5 != null && informacionAdicional.NombreInformacionAdicional_5 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_5 = modelo.InformacionAdicional_5;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_6 != null && informacionAdicional.NombreInformacionAdicional_6 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_6 = modelo.InformacionAdicional_6;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_7 != null && informacionAdicional.NombreInformacionAdicional_7 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_7 = modelo.InformacionAdicional_7;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_8 != null && informacionAdicional.NombreInformacionAdicional_8 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_8 = modelo.InformacionAdicional_8;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_9 != null && informacionAdicional.NombreInformacionAdicional_9 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_9 = modelo.InformacionAdicional_9;
                    }

                    if (informacionAdicional.NombreInformacionAdicional_10 != null && informacionAdicional.NombreInformacionAdicional_10 != "")
                    {
                        camposInformacion.ContenidoInformacionAdicional_10 = modelo.InformacionAdicional_10;
                    }

                    _context.CabeceraCamposInformacionAdicionals.Add(camposInformacion);
                    _context.SaveChanges();
                }




                // Each model item becomes a detail row. `SubTotal` and `Total` both start at
                // quantity times price, and `Total` is reduced only when a discount applies.
                // Detail rows record the current identity name as creator, while the header
                // records "SYSTEM".
                foreach (var item in modelo.Items)
                {
                    DocumentoDetalle documentoDetalle = new DocumentoDetalle
                    {
                        IdDocumentoCabecera = documentoCabecera.IdDocumentoCabecera,
                        IdProducto = item.IdProducto,
                        Cantidad = item.Cantidad,
                        IdUnidadMedida = unidadMedida.IdUnidadMedida,
                        Precio = item.Precio,
                        SubTotal = item.Cantidad * item.Precio,
                        Total = item.Cantidad * item.Precio,
                        Activo = true,
                        FechaCreacion = DateTime.Now,
                        DetalleDocumento = item.Descripcion,
                        UsuarioCreacion = _currentUser.Identity.Name

                    };

                    // The item discount is a percentage of the line amount. For example, 3 × 10.00
                    // with a discount of 15 gives 30.00 × 15 / 100 = 4.50, so `Total` is 25.50.
                    // Lines without a discount leave `ValorDescuento` unset.
                    if (item.Descuento > 0)
                    {
                        decimal descuentoValor = (item.Cantidad * item.Precio) * item.Descuento / 100;
                        documentoDetalle.ValorDescuento = descuentoValor;
                        documentoDetalle.Descuento = item.Descuento;
                        documentoDetalle.Total = documentoDetalle.SubTotal - descuentoValor;
                        descuentoTotal += descuentoValor;
                    }

                    _context.DocumentoDetalles.Add(documentoDetalle);
                }

                // All detail rows are saved in one call, so the tax loop below can query them by
                // header id.
                _context.SaveChanges();


                // `_impuestos` supplies the configured tax ids that each line is compared against.
                _impuestos = listaImpuestos.getIdImpuestos();

                //Calculo IVA 12
                decimal subtotal12 = 0.00M;


                //Calculo IVA 15
                decimal total15 = 0.00M;


                //Calculo IVA Exento
                decimal subtotalExento = 0.00M;


                //Calculo IVA 5
                decimal subtotal5 = 0.00M;
                decimal total5 = 0.00M;

                //Calculo IVA 8
                decimal subtotal8 = 0.00M;
                decimal total8 = 0.00M;

                //Calculo No Objeto de IVA
                decimal subtotalno = 0.00M;


                // Iterates over the detail rows stored for this header instead of `modelo.Items`,
                // so the computed `ValorDescuento` values are the ones used.
                foreach (var item in _context.DocumentoDetalles.Where(c => c.IdDocumentoCabecera == documentoCabecera.IdDocumentoCabecera).ToList())
                {
                    var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

                    // Picks an active dated tax record for the product whose date range, compared
                    // on date only, contains the emission date. When no record matches, `impuesto`
                    // is null and the rate-based branches are skipped.
                    var impuesto = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo && x.IdProducto == item.IdProducto &&
                    DbFunctions.TruncateTime(x.FechaInicio)
                    <= DbFunctions.TruncateTime(documentoCabecera.FechaEmision)
                    && DbFunctions.TruncateTime(documentoCabecera.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

                    // Replaces a null discount with 0, because `SubTotal - null` would be null and
                    // would then contribute 0 through `GetValueOrDefault`.
                    item.ValorDescuento = item.ValorDescuento ?? 0;

                    // The 12 and 15 tax ids share one base and one tax bucket, and each line uses
                    // the dated record's own `Tarifa`. For example, a base of 25.50 at `Tarifa` 15
                    // adds 25.50 to `subtotal12` and 3.825 to `total15`.
                    if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva12 || impuesto?.IdImpuesto == _impuestos.IdImpuestoIva15)
                    {
                        //Calculo IVA 12
                        subtotal12 = subtotal12 + (item.SubTotal - item.ValorDescuento).GetValueOrDefault();

                        //Calculo IVA 15
                        total15 = total15 + ((item.SubTotal - item.ValorDescuento) * impuesto.Tarifa).GetValueOrDefault() / 100;
                    }

                    // Works like the shared 12/15 bucket, but for the tax-5 id, with its own base
                    // and tax totals.
                    if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva5)
                    {
                        //Calculo IVA 5
                        subtotal5 = subtotal5 + (item.SubTotal - item.ValorDescuento).GetValueOrDefault();
                        total5 = total5 + ((item.SubTotal - item.ValorDescuento) * impuesto.Tarifa).GetValueOrDefault() / 100;
                    }

                    // Works like the shared 12/15 bucket, but for the tax-8 id, with its own base
                    // and tax totals.
                    if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva8)
                    {
                        //Calculo IVA 8
                        subtotal8 = subtotal8 + (item.SubTotal - item.ValorDescuento).GetValueOrDefault();
                        total8 = total8 + ((item.SubTotal - item.ValorDescuento) * impuesto.Tarifa).GetValueOrDefault() / 100;
                    }


                    // The exempt bucket and the not-subject bucket are chosen by the product's own
                    // `IdImpuesto`, not by the dated tax record.
                    if (producto.IdImpuesto == _impuestos.IdImpuestoIva0)
                    {
                        //Calculo IVA Exento
                        subtotalExento = subtotalExento + (item.SubTotal - item.ValorDescuento).GetValueOrDefault();
                    }


                    // The not-subject base accumulates the discounted line amount and adds no tax.
                    if (producto.IdImpuesto == _impuestos.IdImpuestoNoIva)
                    {
                        // Calculo No Objeto de IVA
                        subtotalno = subtotalno + (item.SubTotal - item.ValorDescuento).GetValueOrDefault();
                    }

                }

                // Overwrites the header's tax figures with the computed buckets, replacing
                // whatever the model submitted. The combined 12/15 tax goes into
                // `ComprobantevIvatotal`.
                documentoCabecera.ComprobantevIvatotal = total15;
                documentoCabecera.ComprobantevIvatotalIva5 = total5;
                documentoCabecera.ComprobantevIvatotalIva8 = total8;
                documentoCabecera.ComprobantevSubtotal0 = subtotalExento;
                documentoCabecera.ComprobantevSubtotal12 = subtotal12;
                documentoCabecera.ComprobantevSubtotal5 = subtotal5;
                documentoCabecera.ComprobantevSubtotalIva8 = subtotal8;
                documentoCabecera.ComprobantevSubtotalNoIva = subtotalno;
                // Both subtotal fields are set to the sum of the five taxable and non-taxable
                // bases.
                documentoCabecera.ComprobantevSubtotal = subtotalExento + subtotal12 + subtotalno + subtotal8 + subtotal5;
                documentoCabecera.ComprobantevSubSinImpuesto = subtotalExento + subtotal12 + subtotalno + subtotal8 + subtotal5;


                // The final total is the bases plus the three tax amounts. For example, 25.50 at
                // 15 plus 10.00 exempt gives 35.50 + 3.825 = 39.325.
                decimal valorFinal = subtotalExento + subtotal12 + subtotalno + subtotal8 + subtotal5 + (documentoCabecera.ComprobantevIvatotal + total5 + total8);

                // The header total ends up equal to `valorFinal` in either case, because a
                // matching model total already holds that value.
                if (modelo.ComprobantevTotal != valorFinal)
                {
                    documentoCabecera.ComprobantevTotal = valorFinal;
                }

                // Persists the recomputed totals before the commit.
                _context.SaveChanges();

                // Passes the new header key back to the caller through the model.
                modelo.IdDocumentoCabecera = documentoCabecera.IdDocumentoCabecera;
                modelo.Exitoso = true;
                dbTran.Commit();

                return modelo;
            }
            catch (Exception ex)
            {
                // Logs the exception message and stack trace. The rollback then undoes every save
                // in this call, including the sequence increment, and the caller receives the
                // exception text in `Mensaje`.
                _logger.Error("DocumentosElectronicosCliente - CrearDocumento: " + ex.Message + " ST: " + ex.StackTrace);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                dbTran.Rollback();
                return modelo;
            }
        }
        #endregion
    }
}
