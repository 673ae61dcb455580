/*
 * Creates a reimbursement invoice from a submitted model inside one database transaction: the
 * header, its detail lines, its reimbursement voucher lines and optional additional-information
 * values. The model is validated first, and failures come back through its Exitoso and Mensaje
 * fields rather than as exceptions. Next the company, document type, unit, establishment, point of
 * sale and numbering sequence are looked up. The header is saved to obtain its id, and the
 * sequence counter is advanced. Lines are saved against that id, then reread to recompute per-tax
 * subtotals and totals, which overwrite the header's figures before the commit, and any exception
 * rolls back every save made under the transaction.
 */
using AgricolaData;
using AgricolaData.Entities;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Returns the same model instance it receives, with Exitoso and Mensaje set and, on
        /// success, IdDocumentoCabecera filled in; idUsuario, when given, is used instead of the
        /// signed-in user.
        /// </summary>
        public DocumentoElectronicoModel CrearDocumentoReembolso(DocumentoElectronicoFacturadorModel modelo, long? idUsuario = null)
        {
            // The transaction spans every SaveChanges below, so the header, the sequence
            // increment, the additional information and the lines persist together on commit or
            // are undone together in the catch.
            var transaction = _context.Database.BeginTransaction();

            try
            {
                // Starts as success; each failed check below clears Exitoso.
                modelo.Exitoso = true;
                modelo.Mensaje = "";

                // A missing discount percentage is stored on the header as 0.
                if (modelo.PorcentajeDescuento is null)
                {
                    modelo.PorcentajeDescuento = 0;
                }

                // Rejects an unset emission date: the compared text is how the default DateTime
                // value prints under a US-style culture.
                if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Verifique que la fecha de emisión sea correcta. ";
                }

                // This check and the date check above do not return, so both problems can be
                // reported in one message.
                if (modelo.IdFormaPago == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje += "Debe de seleccionar una forma de Pago.";
                }

                // From here on, each failed check replaces Mensaje and returns at once, which
                // drops the messages gathered by the two checks above; a credit term of zero days
                // is rejected as well.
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

                // These two checks append to the message again and are reported together by the
                // Exitoso test that follows.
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

                if (!modelo.Exitoso)
                {
                    return modelo;
                }

                // The explicit user id wins; otherwise the signed-in user's numeric id is used.
                long IdUsuario = idUsuario == null ? _currentUser.Identity.GetUserId<long>() : idUsuario.Value;

                // The user's first active company link decides which company the document belongs
                // to.
                UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                if (modelo == null)
                {
                    return null;
                }

                // The person must be active; the header takes its id only when the model's
                // IdPersona is positive, which validation already required.
                var persona = _context.Personas.Where(c => c.Activo && c.IdPersona == modelo.IdPersona).FirstOrDefault();

                var Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();

                // The document type is the active SRI document named Factura, and every detail
                // line gets the unit named Unidad.
                var TipoDocumento = _context.TipoDocumentos.Where(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true).FirstOrDefault();

                var UnidadMedida = _context.UnidadMedidas.Where(c => c.Activo && c.Nombre == "Unidad").FirstOrDefault();

                // Establishment, point of sale and sequence are each filtered by the company and
                // by the previous lookup, so the three must belong to one another and to the
                // Factura type.
                var establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento).FirstOrDefault();

                var puntoVenta = _context.PuntoVentas.Where(c => c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta).FirstOrDefault();

                var secuencia = _context.SecuenciaDocumentos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta).FirstOrDefault();

                // Each missing record ends the call with its own message, replacing any earlier
                // one.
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

                if (secuencia == null)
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

                // The company address fills both the head-office and the branch address, and the
                // signing, authorization, sending and XML flags all start false.
                var registro = new DocumentoFacturaReembolsoCabecera()
                {
                    FechaEmision = modelo.FechaEmision,
                    Descripcion = modelo.Descripcion,
                    FechaVencimiento = modelo.FechaVencimiento,
                    DireccionMatriz = Empresa.Direccion,
                    DireccionSucursal = Empresa.Direccion,
                    NumDocumento = modelo.NumDocumento,
                    Info1Direccion = modelo.Info1Direccion,
                    DiasCredito = modelo.DiasCredito,
                    CodVendedor = modelo.CodVendedor,
                    DocFirmado = false,
                    DocAutorizado = false,
                    DocEnviar = false,
                    DocXmlGenerado = false,
                    IdRegimen = Empresa.IdRegimen ?? null,
                    ComprobantevDescuentoTotal = modelo.TotalDescuento,
                    PorcentajeDescuento = modelo.PorcentajeDescuento,
                };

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

                if (modelo.IdFormaPago != null && modelo.IdFormaPago > 0)
                {
                    registro.IdFormaPago = modelo.IdFormaPago;
                }

                if (establecimiento.IdEstablecimiento > 0)
                {
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                }

                if (puntoVenta != null)
                {
                    if (puntoVenta.IdPuntoVenta > 0)
                    {
                        registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
                    }
                }

                // Only a positive untaxed subtotal is copied here; the recomputed sum replaces it
                // before the final save.
                if (modelo.ComprobantevSubtotalNoIva != null && modelo.ComprobantevSubtotalNoIva > 0)
                {
                    registro.ComprobantevSubtotalNoIva = modelo.ComprobantevSubtotalNoIva;
                }

                registro.Info2Email = modelo.Info2Email;
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;

                // The document number is the establishment code, the point code and the sequence
                // padded to nine digits. For example, codes 001 and 002 with sequence 45 give
                // 001-002-000000045.
                registro.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");

                // These model totals are provisional; the tax loop below recomputes them from the
                // saved lines and overwrites them.
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;

                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                // The header creator is fixed to SYSTEM, while the lines below record the current
                // user's name.
                registro.UsuarioCreacion = "SYSTEM";

                registro.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                registro.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                registro.IdTipoDocumentoObjetoRetencion = modelo.IdTipoDocumentoObjetoRetencion;

                // Reimbursement source-document data: establishment, provider, authorization
                // number, emission point and sequential. The establishment, emission point and the
                // model's sequential are reused below to build each voucher number.
                registro.FechaEmisionDocumentoObjetoRetencio = modelo.FechaEmisionDocumentoObjetoRetencio;
                registro.EstablecimientoReembolso = modelo.Establecimiento;
                registro.ProvReembolso = modelo.IDProvReembolso;
                registro.NumAutorizacionDOcumentoObjetoRetencion = modelo.NumAutorizacionDOcumentoObjetoRetencion;
                registro.PuntoEmision = modelo.PuntoEmision;
                registro.SecuencialNumAutorizacionDOcumentoObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion;



                // Saving here assigns the header id that the sequence update, the additional
                // information and every line need.
                _context.DocumentoFacturaReembolsoCabeceras.Add(registro);
                _context.SaveChanges();

                // Advances the counter so the next invoice for this establishment and point gets
                // the following number. The counter is saved inside the same transaction, so a
                // later failure gives the number back.
                if (registro.IdDocumentoFacturaReembolsoCabecera > 0)
                {
                    secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
                    var result = _context.SaveChanges();
                }

                // Accumulates the line discounts computed in the loop below.
                decimal comprobantevDescuentoTotal = 0;

                // The company's additional-information configuration for the Factura type; when
                // none exists, no additional-information row is written.
                var campos = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEmpresa == Empresa.IdEmpresa).FirstOrDefault();

                if (campos != null)
                {
                    var cabeceraInformacionAdicional = new CabeceraCamposInformacionAdicional();

                    cabeceraInformacionAdicional.IdCabecera = registro.IdDocumentoFacturaReembolsoCabecera;
                    cabeceraInformacionAdicional.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
                    cabeceraInformacionAdicional.IdCamposInformacionAdicional = campos.IdCamposInformacionAdicional;

                    // Each slot's content is copied only when the company has given that slot a
                    // non-empty name, so unnamed slots stay empty.
                    if (campos.NombreInformacionAdicional_1 != null & campos.NombreInformacionAdicional_1 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_1 = modelo.InformacionAdicional_1;
                    }

                    if (campos.NombreInformacionAdicional_2 != null & campos.NombreInformacionAdicional_2 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_2 = modelo.InformacionAdicional_2;
                    }

                    if (campos.NombreInformacionAdicional_3 != null & campos.NombreInformacionAdicional_3 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_3 = modelo.InformacionAdicional_3;
                    }

                    if (campos.NombreInformacionAdicional_4 != null & campos.NombreInformacionAdicional_4 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_4 = modelo.InformacionAdicional_4;
                    }

                    if (campos.NombreInformacionAdicional_5 != null & campos.NombreInformacionAdicional_5 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_5 = modelo.InformacionAdicional_5;
                    }

                    if (campos.NombreInformacionAdicional_6 != null & campos.NombreInformacionAdicional_6 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_6 = modelo.InformacionAdicional_6;
                    }

                    if (campos.NombreInformacionAdicional_7 != null & campos.NombreInformacionAdicional_7 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_7 = modelo.InformacionAdicional_7;
                    }

                    if (campos.NombreInformacionAdicional_8 != null & campos.NombreInformacionAdicional_8 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_8 = modelo.InformacionAdicional_8;
                    }

                    if (campos.NombreInformacionAdicional_9 != null & campos.NombreInformacionAdicional_9 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_9 = modelo.InformacionAdicional_9;
                    }

                    if (campos.NombreInformacionAdicional_10 != null & campos.NombreInformacionAdicional_10 != "")
                    {
                        cabeceraInformacionAdicional.ContenidoInformacionAdicional_10 = modelo.InformacionAdicional_10;
                    }

                    cabeceraInformacionAdicional.Activo = true;
                    cabeceraInformacionAdicional.FechaCreacion = DateTime.Now;
                    cabeceraInformacionAdicional.UsuarioCreacion = "SYSTEM";

                    _context.CabeceraCamposInformacionAdicionals.Add(cabeceraInformacionAdicional);
                    // Saved separately so that the row exists even if a later line save throws,
                    // until the rollback removes it.
                    _context.SaveChanges();
                }

                // Lines are only added to the context here and are saved together with the voucher
                // lines.
                foreach (var item in modelo.Items)
                {
                    // SubTotal and Total start as quantity times price.
                    var registroItem = new DocumentoFacturaReembolsoDetalle()
                    {
                        IdDocumentoFacturaReembolsoCabecera = registro.IdDocumentoFacturaReembolsoCabecera,
                        IdProducto = item.IdProducto,
                        Cantidad = item.Cantidad,
                        IdUnidadMedida = UnidadMedida.IdUnidadMedida,
                        Precio = item.Precio,
                        SubTotal = item.Cantidad * item.Precio,
                        Total = item.Cantidad * item.Precio,
                        DetalleDocumento = item.Descripcion,

                        Activo = true,
                        FechaCreacion = DateTime.Now,
                        UsuarioCreacion = _currentUser.Identity.Name
                    };

                    
                    // Descuento is a percentage: quantity 2, price 10 and 15 give 2*10*15/100 = 3,
                    // so Total becomes 20 - 3 = 17 while SubTotal stays 20.
                    if (item.Descuento>0)
                    {
                        var ValorDescuentoItem=item.Cantidad * item.Precio * item.Descuento / 100;
                        registroItem.ValorDescuento = ValorDescuentoItem;
                        registroItem.Descuento = item.Descuento;
                        registroItem.Total = registroItem.SubTotal- ValorDescuentoItem;
                        comprobantevDescuentoTotal += ValorDescuentoItem;
                    }

                    


                    _context.DocumentoFacturaReembolsoDetalles.Add(registroItem);
                }
                // Each Items2 entry becomes one reimbursement voucher line, and all of them share
                // the same voucher number.
                foreach (var item in modelo.Items2)
                {
                    var ItemRetenciones = new DocumentoFacturaReembolsoDetalleComprobante()
                    {
                        IdDocumentoFacturaReembolsoCabecera = registro.IdDocumentoFacturaReembolsoCabecera,
                        Comprobante = registro.EstablecimientoReembolso+"-"+registro.PuntoEmision+"-"+modelo.NumSecuencialDocObjetoRetencion,
                        IdImpuesto = item.IdCodigoRetencion,
                        BaseImponible = item.BaseImponible,
                        TotalImpuestoReembolso = item.TotalRetenido,
                        DetalleDocumento = item.DescripcionCodigo,

                        Activo = true,
                        FechaCreacion = DateTime.Now,
                        UsuarioCreacion = _currentUser.Identity.Name
                    };

                  

                    _context.DocumentoFacturaReembolsoDetalleComprobantes.Add(ItemRetenciones);
                }

    
                // One save persists all detail lines and voucher lines.
                var result1 = _context.SaveChanges();

                // Holds the tax ids used below to sort each line into a subtotal bucket.
                _impuestos= listaImpuestos.getIdImpuestos();
                decimal comprobantevIvatotal = 0;
                decimal comprobantevIvatotalIva5 = 0;
                decimal comprobantevIvatotalIva8 = 0;
                decimal comprobantevSubtotal0 = 0;
                decimal comprobantevSubtotal12 = 0;
                decimal comprobantevSubtotal5 = 0;
                decimal comprobantevSubtotalIva8 = 0;
                decimal comprobantevSubtotalNoIva = 0;

                // Rereads this header's saved lines so the totals come from persisted values,
                // including each line's ValorDescuento.
                var detalle = _context.DocumentoFacturaReembolsoDetalles.Where(c => c.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera).ToList();

                foreach (var item in detalle)
                {
                    var producto = _context.Productos.Where(c => c.IdProducto == item.IdProducto).FirstOrDefault();

                    // Takes the first active tax record for the product whose date range contains
                    // the emission date, comparing dates without time and inclusive at both ends.
                    // With no match, impuestos is null and the line joins none of the three taxed
                    // buckets below.
                    var impuestos = _context.ImpuestoByDates.Where(x => x.Activo && x.IdProducto == item.IdProducto && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision) && DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))
                                                             ?.FirstOrDefault()?.Impuesto;

                    // Lines without a discount count as zero discount in every bucket.
                    item.ValorDescuento = item.ValorDescuento ?? 0;

                    // 12% and 15% IVA share one subtotal and one IVA total. The IVA is the
                    // discounted amount times Tarifa over 100, so 17 at a Tarifa of 15 adds 2.55;
                    // a null Tarifa adds nothing.
                    if (impuestos?.IdImpuesto == _impuestos.IdImpuestoIva12 || impuestos?.IdImpuesto == _impuestos.IdImpuestoIva15)
                    {
                        comprobantevSubtotal12+=item.SubTotal-(decimal)item.ValorDescuento;
                        comprobantevIvatotal += ((item.SubTotal-(decimal)item.ValorDescuento) * (impuestos.Tarifa ?? 0)) / 100;
                    }
                    // 5% and 8% IVA each keep their own subtotal and IVA total, calculated the
                    // same way.
                    if(impuestos?.IdImpuesto == _impuestos.IdImpuestoIva5)                   
                    {
                        comprobantevSubtotal5+=item.SubTotal-(decimal)item.ValorDescuento;                       
                        comprobantevIvatotalIva5 += ((item.SubTotal - (decimal)item.ValorDescuento) * (impuestos.Tarifa ?? 0))/100;
                    }
                    if (impuestos?.IdImpuesto == _impuestos.IdImpuestoIva8)
                    {
                        comprobantevSubtotalIva8+=item.SubTotal- (decimal)item.ValorDescuento;                     
                        comprobantevIvatotalIva8 += ((item.SubTotal - (decimal)item.ValorDescuento) * (impuestos.Tarifa ?? 0))/100;
                    }
                  
                    // The zero-rate and untaxed buckets are chosen by the product's own tax id,
                    // not the dated tax record, so the two sources decide buckets independently.
                    if (producto.IdImpuesto == _impuestos.IdImpuestoIva0)
                    {
                        comprobantevSubtotal0+=item.SubTotal- (decimal)item.ValorDescuento;                       
                    }
                    if (producto.IdImpuesto == _impuestos.IdImpuestoNoIva)
                    {
                        comprobantevSubtotalNoIva+=item.SubTotal- (decimal)item.ValorDescuento;
                    }
                }

                registro.ComprobantevIvatotal = comprobantevIvatotal;
                registro.ComprobantevIvatotalIva5 = comprobantevIvatotalIva5;
                registro.ComprobantevIvatotalIva8 = comprobantevIvatotalIva8;
                registro.ComprobantevSubtotal0 = comprobantevSubtotal0;
                registro.ComprobantevSubtotal12 = comprobantevSubtotal12;
                registro.ComprobantevSubtotal5 = comprobantevSubtotal5;
                registro.ComprobantevSubtotalIva8 = comprobantevSubtotalIva8;
                registro.ComprobantevSubtotalNoIva = comprobantevSubtotalNoIva;

                // Subtotal and the amount without taxes are both the sum of the five buckets. For
                // example, 17 at 15% plus 5 at 0% gives 22.
                registro.ComprobantevSubtotal = comprobantevSubtotal0 + comprobantevSubtotal12 + comprobantevSubtotalNoIva + comprobantevSubtotalIva8 + comprobantevSubtotal5;
                registro.ComprobantevSubSinImpuesto = comprobantevSubtotal0 + comprobantevSubtotal12 + comprobantevSubtotalNoIva + comprobantevSubtotalIva8 + comprobantevSubtotal5;

                // Total adds the three IVA totals to that sum: 22 + 2.55 = 24.55 in the example.
                decimal comprobantevTotal = comprobantevSubtotal0 + comprobantevSubtotal12 + comprobantevSubtotalNoIva + comprobantevSubtotalIva8 + comprobantevSubtotal5 + (registro.ComprobantevIvatotal + comprobantevIvatotalIva5 + comprobantevIvatotalIva8);

                // When the model's total already matches, the header keeps the model total copied
                // earlier, which is the same amount.
                if (modelo.ComprobantevTotal != comprobantevTotal)
                {
                    registro.ComprobantevTotal = comprobantevTotal;
                }

                // Persists the recomputed figures so the commit includes them.
                var result2 = _context.SaveChanges();

                // Hands the new header id back to the caller through the model.
                modelo.IdDocumentoCabecera = registro.IdDocumentoFacturaReembolsoCabecera;
                modelo.Exitoso = true;

                transaction.Commit();

                return modelo;
            }
            catch (Exception ex)
            {
                // Logs the exception message and stack trace, then reports the message through the
                // model.
                _logger.Error("DocumentosElectronicosCliente - CrearDocumento: " + ex.Message + " ST: " + ex.StackTrace);

                modelo.Exitoso = false;

                modelo.Mensaje = ex.Message;

                // Undoes every save made under the transaction, including the sequence increment,
                // so a failed document consumes no number.
                transaction.Rollback();

                return modelo;
            }
        }

    }
}
