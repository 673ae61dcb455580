/*
 * Creates invoices from API input and annuls documents, all through the shared _context. Creation
 * validates the establishment, point of sale, sequence and items. It then saves the header to
 * obtain its id, advances the document sequence, adds the detail lines and recomputes the per-rate
 * totals from the stored lines. Each public method opens a transaction, commits on success, rolls
 * back on exception and reports the outcome through Exitoso and Mensaje instead of throwing.
 * Annulling one document also clears DocAutorizado, while the batch version leaves it as it was.
 */
using AgricolaData.Entities;
using ApoloData;
using Jalvotec.Logic.General;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using Microsoft.SqlServer.Server;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.ComponentModel.Design;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Web.Hosting;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {

        /// <summary>
        /// Returns null only when modelo is null. Otherwise it returns the same modelo with
        /// Exitoso, Mensaje and, on success, IdDocumentoCabecera filled in.
        /// </summary>
        public DocumentoElectronicoModel CrearDocumentoApi(DocumentoElectronicoModel modelo, long idUsuario)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // Loaded on every call, these ids decide which tax bucket each line falls into
                // further down.
                _impuestos =listaImpuestos.getIdImpuestos();

                // The active link for idUsuario selects the issuing company.
                var usuarioEmpresa = this._context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);

                if (modelo == null)
                    return null;

                var Cliente =this._context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
                var Empresa = this._context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

                // Every document created here is given the SRI "Factura" type.
                var TipoDocumento = this._context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true);
                // Every detail line gets the "Unidad" unit of measure.
                var um = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                // The establishment must belong to the company, the point of sale to that
                // establishment, and the sequence to the company, type, establishment and point of
                // sale together.
                var establecimiento =
                    this._context.Establecimientos.FirstOrDefault(c =>
                        c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
                var puntoVenta = this._context.PuntoVentas.FirstOrDefault(c =>
                    c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento &&
                    c.IdPuntoVenta == modelo.IdPuntoVenta);
                var secuencial = _context.SecuenciaDocumentos
                    .FirstOrDefault(c => c.Activo &&
                                         c.IdEmpresa == Empresa.IdEmpresa
                         && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento
                         && c.IdEstablecimiento == establecimiento.IdEstablecimiento
                         && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);
                // The checks run in order: establishment, point of sale, sequence, then items. The
                // first failure returns its own message.
                if (establecimiento ==null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
                    return modelo;
                }

                if (puntoVenta == null) {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
                    return modelo;
                }

                if (secuencial == null) {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
                    return modelo;
                }


                // An empty Items list is rejected. A null Items list throws, and the exception
                // ends in the catch with the exception message.
                if (modelo.Items.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error, documento no posee items seleccionados.";
                    return modelo;
                }

                // FechaVencimiento is set equal to FechaEmision, and DiasCredito is only stored.
                // Both addresses come from the company's Direccion.
                var registro =new DocumentoCabecera {
                    FechaEmision = modelo.FechaEmision,
                    Descripcion = modelo.Descripcion,
                    FechaVencimiento = modelo.FechaEmision,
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

                    ComprobantevDescuentoTotal = modelo.TotalDescuento,
                    PorcentajeDescuento = modelo.PorcentajeDescuento

                };

                if (Empresa != null && Empresa.IdEmpresa> 0)
                    registro.IdEmpresa =  Empresa.IdEmpresa ;

                if (TipoDocumento.IdTipoDocumento > 0)
                    registro.IdTipoDocumento =TipoDocumento.IdTipoDocumento;

                // When IdPersona is positive but no active client matches, Cliente is null and the
                // exception rolls everything back.
                if (modelo.IdPersona > 0)
                    registro.IdPersona = Cliente.IdPersona;

                if (modelo.IdFormaPago  > 0)
                    registro.IdFormaPago = modelo.IdFormaPago;

                if (establecimiento.IdEstablecimiento > 0)
                    registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
                if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
                    registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;


                registro.Info2Email = modelo.Info2Email;
                // The access key is stored exactly as the caller sent it.
                registro.ClaveAccesoXML = modelo.ClaveAccesoXML;


                // D9 zero-pads the counter to nine digits. For example, codes "001" and "002" with
                // sequence 45 give "001-002-000000045".
                registro.Secuencial = $"{establecimiento.Codigo}-{puntoVenta.Codigo}-{secuencial.SecuenciaDocumento:D9}";


                // These caller totals stand only until the recalculation below overwrites them.
                registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
                registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
                registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
                registro.ComprobantevTotal = modelo.ComprobantevTotal;


                registro.Activo = true;
                registro.FechaCreacion = DateTime.Now;
                // The header is credited to "SYSTEM", while detail lines use the current user's
                // name.
                registro.UsuarioCreacion = "SYSTEM";

                this._context.DocumentoCabecera.Add(registro);
                // Saving here assigns the identity key that the sequence check and the detail
                // lines need.
                _context.SaveChanges();

                if (registro.IdDocumentoCabecera > 0)  
                {
                    // The increment sits inside the transaction, so a later rollback returns the
                    // sequence to its previous value.
                    secuencial.SecuenciaDocumento = secuencial.SecuenciaDocumento + 1;
                    _context.SaveChanges();

                }
                foreach (var item in modelo.Items)
                {
                    // SubTotal is quantity times price, for example 3 × 10.00 = 30.00. Without a
                    // discount, ValorDescuento stays unset and Total equals SubTotal.
                    var detalle = new DocumentoDetalle
                    {
                        IdDocumentoCabecera = registro.IdDocumentoCabecera,
                        IdProducto = item.IdProducto,
                        Cantidad = item.Cantidad,
                        IdUnidadMedida = um.IdUnidadMedida,
                        Precio = item.Precio,
                        SubTotal = item.Cantidad * item.Precio,
                        Total = item.Cantidad * item.Precio,
                        DetalleDocumento = item.Descripcion

                    };

                    detalle.Activo = true;
                    detalle.FechaCreacion = DateTime.Now;
                    detalle.UsuarioCreacion = _currentUser.Identity.Name;

                    
                    if (item.Descuento > 0)
                    {
                        decimal descuento;

  
                        // Descuento is a percentage. For example, 10 on 30.00 gives 3.00, and the
                        // line Total becomes 27.00.
                        descuento =(item.Cantidad * item.Precio)* item.Descuento / 100;


                        detalle.ValorDescuento = descuento;
                        detalle.Descuento = item.Descuento;
                        detalle.Total = detalle.SubTotal - descuento;
                    }

                    this._context.DocumentoDetalles.Add(detalle);
                }

                // Details must be saved before they are read back for the tax totals.
                _context.SaveChanges();

                // Total and total discount come from CalcularTotalesItems on the request items,
                // not from the stored lines.
                var totales = CalcularTotalesItems(modelo.Items, Empresa.IdEmpresa);
                registro.ComprobantevTotal = totales.TotalDocumentoElectronico; //Total final del documento
                registro.ComprobantevDescuentoTotal = totales.TotalDescuento; // total d e descuento items

                decimal ivaIdImpuestos12 = 0;//Iva 12
                decimal subtotaldocumentoIva12 = 0;//Subtotal Iva 12 
                decimal subtotaldocumentoImpuestoCero = 0; //Subtotal Iva 0%
                decimal ivaImpuestos8 = 0; //Iva 8
                decimal subtotaldocumentoIva8 = 0;//Subtotal Iva 8
                decimal subtotaldocumentoIva5 = 0;//Subtotal Iva 5 
                decimal ivaImpuestos5 = 0;//Iva 5
                decimal subtotaldocumentoSinImpuestos = 0; // Subtotal NO IVA
                

                foreach (var item in _context.DocumentoDetalles.Where(c => c.IdDocumentoCabecera == registro.IdDocumentoCabecera).ToList())
                {
                    var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

                    // Without a zero here, SubTotal minus a null discount would be null, and the
                    // line base would add nothing.
                    item.ValorDescuento = item.ValorDescuento ?? 0; //Asigno descuento = 0



                    // Takes an active dated tax for the product whose FechaInicio to FechaFin
                    // range, compared by day, includes the emission date. If none matches, the
                    // line joins none of the taxed buckets.
                    var impuestoProducto = _context.ImpuestoByDates
                    .Where(x => x.Activo == true && x.IdProducto == item.IdProducto && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(item.DocumentoCabecera.FechaEmision) &&
                    DbFunctions.TruncateTime(item.DocumentoCabecera.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))
                    .FirstOrDefault()?.Impuesto;


                    //Subtotal 15% o 12%
                    if (impuestoProducto?.IdImpuesto == _impuestos.IdImpuestoIva12 || impuestoProducto?.IdImpuesto == _impuestos.IdImpuestoIva15)
                    {
                        // The 12% and 15% rates share one bucket. The tax is base × Tarifa / 100,
                        // for example 27.00 at 15 gives 4.05.
                        subtotaldocumentoIva12 += (item.SubTotal - item.ValorDescuento) ?? 0;
                        ivaIdImpuestos12 += ((item.SubTotal - item.ValorDescuento) * impuestoProducto.Tarifa) / 100 ?? 0;//Para calcular parte del iva 15
                    }

                    //Subtotal 5%
                    if (impuestoProducto?.IdImpuesto == _impuestos.IdImpuestoIva5)
                    {
                        subtotaldocumentoIva5 += (item.SubTotal - item.ValorDescuento) ?? 0;
                        ivaImpuestos5 += ((item.SubTotal - item.ValorDescuento) * impuestoProducto.Tarifa) / 100 ?? 0; //Para calcular el iva 5

                   }


                    //Subtotal 8%
                    if (impuestoProducto?.IdImpuesto == _impuestos.IdImpuestoIva8)
                    {
                        subtotaldocumentoIva8 += (item.SubTotal - item.ValorDescuento) ?? 0;
                        ivaImpuestos8 += ((item.SubTotal - item.ValorDescuento) * impuestoProducto.Tarifa) / 100 ?? 0; //Para calcular parte del iva 8
                    }
                    //Subtotal en 0% 

                    if (producto.IdImpuesto ==_impuestos.IdImpuestoIva0)
                    {
                        subtotaldocumentoImpuestoCero += (item.SubTotal - item.ValorDescuento) ?? 0;
                    }

                    //Subtotal Sin Impuesto

                    if (producto.IdImpuesto== _impuestos.IdImpuestoNoIva)
                    {
                        subtotaldocumentoSinImpuestos += (item.SubTotal - item.ValorDescuento) ?? 0;
                    }

                }

                // Only the 12/15 tax goes here. The 5% and 8% taxes have their own columns.
                registro.ComprobantevIvatotal = ivaIdImpuestos12;//Iva Total de 15 + 12% 
                registro.ComprobantevSubtotal0 = subtotaldocumentoImpuestoCero; //Total Impuesto 0
                registro.ComprobantevSubtotal12 = subtotaldocumentoIva12; //Base imponble 12 + 15% va en la columna 
                // The subtotal sums the five buckets, so a line matching none of them is left out.
                registro.ComprobantevSubtotal = subtotaldocumentoImpuestoCero + subtotaldocumentoIva12 + subtotaldocumentoIva5 + subtotaldocumentoIva8 + subtotaldocumentoSinImpuestos; //Sumatoria de subotal 12 + 15 + 8 + 5 + NO IVA
                registro.ComprobantevSubSinImpuesto = subtotaldocumentoImpuestoCero + subtotaldocumentoIva12 + subtotaldocumentoIva5 + subtotaldocumentoIva8 + subtotaldocumentoSinImpuestos; //Subtotal sin impuesto
                registro.ComprobantevSubtotalNoIva = subtotaldocumentoSinImpuestos; //Subtotal NO IVA
                registro.ComprobantevIvatotalIva5 = ivaImpuestos5; //Iva 5
                registro.ComprobantevIvatotalIva8 = ivaImpuestos8;//Iva 8
                registro.ComprobantevSubtotal0 = subtotaldocumentoImpuestoCero; //Subtotal al 0
                registro.ComprobantevSubtotal12 = subtotaldocumentoIva12; //Subtotal al 12 o 15
                registro.ComprobantevSubtotal5 = subtotaldocumentoIva5; // Subtotal al 5
                registro.ComprobantevSubtotalIva8 = subtotaldocumentoIva8; //Subtotal al 8
                

                this._context.SaveChanges();
                modelo.IdDocumentoCabecera = registro.IdDocumentoCabecera;
                modelo.Exitoso = true;
                // Commit comes after the final save, so the header, details, sequence and totals
                // become visible together.
                transaction.Commit();
                return modelo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                modelo.Exitoso = false;
                modelo.Mensaje = ex.Message;
                // Rolling back undoes the header, the details and the sequence increment.
                transaction.Rollback();
                return modelo;
            }
        }
        /// <summary>
        /// Ids with no matching document are ignored. An empty array updates nothing but still
        /// commits.
        /// </summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                foreach (var item in this._context.DocumentoCabecera.Where(x => ids.Contains(x.IdDocumentoCabecera)).ToList())
                {
                    item.DocAnulado = true;
                    item.FechaAnulacion = DateTime.Now;
                    item.UsuarioModificacion = this._currentUser.Identity.Name;
                    item.FechaModificacion = DateTime.Now;

                   
                }
                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                this._logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }
        public ModeloBaseRespuesta AnularDocumentoElectronicos(long id)
        {
            var transaction = _context.Database.BeginTransaction();
            try
            {
                // An unknown id makes Find return null. The resulting exception ends in the
                // rollback with the generic message.
                var documento = this._context.DocumentoCabecera.Find(id);
                documento.DocAutorizado = false;
                documento.DocAnulado = true;
                documento.FechaAnulacion = DateTime.Now;
                documento.UsuarioModificacion = this._currentUser.Identity.Name;
                documento.FechaModificacion = DateTime.Now;


                _context.SaveChanges();
                transaction.Commit();
                return new ModeloBaseRespuesta { Exitoso = true };
            }
            catch (Exception e)
            {
                // The caller only receives the generic text, and the exception message goes to the
                // log.
                transaction.Rollback();
                this._logger.Error(e.Message);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "Error Interno contactar a soporte." };
            }
        }

    }
}
