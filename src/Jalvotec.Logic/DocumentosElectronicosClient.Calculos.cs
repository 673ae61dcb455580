/*
 * Computes per-line and per-document tax subtotals for electronic documents, and also holds two
 * smaller helpers that register a person and read a stored document file. CalcularSubtotalProducto
 * resolves a product's tax from the database, prices one line and applies its discount.
 * CalcularTotalesItems and CalcularTotalesItemsApi call it once per item and sum the results into
 * buckets chosen by the returned TipoImpuesto string. All methods work through the shared _context
 * and log failures through _logger. Exceptions become a response with Exitoso false, or null for
 * the file download, rather than reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Base.Infraestructure.Data;

using AgricolaData.Entities;
using System.Data.Entity;
using Jalvotec.Models;
using System.Net.Mime;
using System.IO;
using System.Web.UI.WebControls;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Http;
using Newtonsoft.Json;
using RestSharp;
using System.Net.NetworkInformation;
using System.Security;
using AgricolaData.ViewModel;
using Microsoft.AspNet.Identity;
using System.Security.Principal;
using NLog;
using Newtonsoft.Json.Linq;
using String = System.String;
using System.Data.Common;
using System.Data;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        #region GESTION DOCUMENTOS

        /// <summary>
        /// Prices one line. The tax id and rate come from the database, not from the caller, and
        /// the result splits the amount into taxed, zero-rated and non-taxable parts. peticion is
        /// also changed: IdImpuesto and a zero Precio are overwritten.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion peticion, Int64 IdEmpresa)
        {
            // Divisor that turns stored percentages into fractions, used for both the tax Tarifa
            // and PorcentajeDescuento; a Tarifa of 15 becomes 0.15.
            int porcentajeDesc = 100;

            try
            {
                // Default rate, kept only when neither the dated tax lookup nor the product's own
                // tax yields a Tarifa.
                decimal porcentajeIVA = 0.12m;

                // Finds an active date-bounded tax row for the product whose range contains the
                // request date. TruncateTime compares calendar days only, so FechaInicio and
                // FechaFin are both inclusive whole days. If ranges overlap, the first row
                // returned wins.
                var impuesto = _context.ImpuestoByDates.Where(x => x.Activo &&
                                                          x.IdProducto == peticion.IdProducto &&
                                                          DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(peticion.Fecha) &&
                                                          DbFunctions.TruncateTime(peticion.Fecha) <= DbFunctions.TruncateTime(x.FechaFin)).
                                                          FirstOrDefault()?.Impuesto;
                // A dated tax takes precedence and replaces whatever IdImpuesto the caller sent.
                if (impuesto != null)
                {
                    peticion.IdImpuesto = impuesto.IdImpuesto;
                    // A null Tarifa gives a zero rate here, unlike the fallback branch, which
                    // keeps the 0.12 default.
                    porcentajeIVA = (impuesto.Tarifa / porcentajeDesc) ?? 0;
                }
                else
                {
                    // Without a dated tax, the product's own IdImpuesto is used. With no product
                    // id it becomes 0, and the calculation block below is skipped in that case
                    // anyway.
                    peticion.IdImpuesto = peticion.IdProducto > 0 ? _context.Productos.FirstOrDefault(x => x.IdProducto == peticion.IdProducto).IdImpuesto : 0;
                    porcentajeIVA = (_context.Impuestos.FirstOrDefault(x => x.IdImpuesto == peticion.IdImpuesto)?.Tarifa / porcentajeDesc) ?? porcentajeIVA;
                }

                // A zero price means the catalog price is used; any nonzero price the caller sent
                // is kept as given.
                if (peticion.Precio == decimal.Zero)
                    peticion.Precio = _context.Productos.FirstOrDefault(x => x.IdProducto == peticion.IdProducto).Precio;
                // Total = precio * cantidad
                // Descuento = Total * Porcentaje/100

                decimal ImpuestoIVA5 = 0.05m;
                // Fixed rates for tax ids 7 and 5; unlike ids 1 and 6, those cases ignore the
                // looked-up porcentajeIVA.
                decimal ImpuestoIVA8 = 0.08m;


                // Only the buckets for the chosen case are set; the rest stay zero and are still
                // copied into the response.
                decimal SubtotalItem = 0,
                        SubtotalItemIva12 = 0,
                        SubtotalItemIva8 = 0,
                        SubtotalItemIva5 = 0,
                        SubtotalSinIva = 0,
                        SubtotalNoObjetoIva = 0;
                // A null discount is treated as 0, which skips the discount step at the end.
                decimal? PorcentajeDescuento = peticion.PorcentajeDescuento == null ? 0 : peticion.PorcentajeDescuento;
                string TipoImpuesto = "";



                DocumentoElectronicoSubtotalesRespuesta response = new DocumentoElectronicoSubtotalesRespuesta();

                // A line with no product or no positive quantity returns all-zero amounts and an
                // empty TipoImpuesto, so the summing methods add it to no bucket.
                if (peticion.IdProducto > 0 && peticion.Cantidad > 0)
                {
                    // Any id without a case here leaves all amounts at zero and TipoImpuesto
                    // empty.
                    switch (peticion.IdImpuesto)
                    {
                        case 7: //ICE                            
                            #region ICE 5%
                            // The base is PrecioManual times quantity when a positive manual price
                            // exists, otherwise Precio times quantity; every case repeats this
                            // rule.
                            SubtotalSinIva = (peticion.PrecioManual > 0 && peticion.PrecioManual != null) ? ((decimal)peticion.PrecioManual * peticion.Cantidad) : (peticion.Precio * peticion.Cantidad);
                            // Tax is charged on the discounted base. With price 10, quantity 3 and
                            // a 10% discount, the base is 30, the discounted base 27, and the tax
                            // 27 × 0.05 = 1.35. SubtotalItem keeps the undiscounted 30, and the
                            // discount comes off later.
                            decimal ice = peticion.PorcentajeDescuento > 0 ? (SubtotalSinIva - (((decimal)(peticion.PrecioManual > 0 && peticion.PrecioManual != null ? peticion.PrecioManual : peticion.Precio) * peticion.Cantidad) * ((decimal)peticion.PorcentajeDescuento / 100))) * ImpuestoIVA5 : SubtotalSinIva * ImpuestoIVA5;
                            SubtotalItemIva5 = ice;
                            SubtotalItem = SubtotalSinIva;
                            TipoImpuesto = "5%";
                            #endregion
                            break;
                        case 5: //IVA 8%
                            #region IVA 8%
                            SubtotalSinIva = (peticion.PrecioManual > 0 && peticion.PrecioManual != null) ? ((decimal)peticion.PrecioManual * peticion.Cantidad) : (peticion.Precio * peticion.Cantidad);
                            // Same formula as the ICE case at a fixed 8%; the example's discounted
                            // base of 27 gives 2.16.
                            decimal total8 = peticion.PorcentajeDescuento > 0 ? (SubtotalSinIva - (((decimal)(peticion.PrecioManual > 0 && peticion.PrecioManual != null ? peticion.PrecioManual : peticion.Precio) * peticion.Cantidad) * ((decimal)peticion.PorcentajeDescuento / 100))) * ImpuestoIVA8 : SubtotalSinIva * ImpuestoIVA8;
                            SubtotalItemIva8 = total8;
                            SubtotalItem = SubtotalSinIva;
                            TipoImpuesto = "8%";
                            #endregion
                            break;
                        case 1://IVA 12%
                        case 6://IVA 15%
                            #region IVA 12%
                            SubtotalSinIva = (peticion.PrecioManual > 0 && peticion.PrecioManual != null) ? ((decimal)peticion.PrecioManual * peticion.Cantidad) : (peticion.Precio * peticion.Cantidad);
                            // Ids 1 and 6 share this path and use the rate looked up above, so the
                            // percentage charged comes from the database Tarifa. With a Tarifa of
                            // 15, the example base of 27 gives 4.05.
                            decimal total12 = peticion.PorcentajeDescuento > 0 ? (SubtotalSinIva - (((decimal)(peticion.PrecioManual > 0 && peticion.PrecioManual != null ? peticion.PrecioManual : peticion.Precio) * peticion.Cantidad) * ((decimal)peticion.PorcentajeDescuento / 100))) * porcentajeIVA : SubtotalSinIva * porcentajeIVA;
                            SubtotalItemIva12 = total12;
                            SubtotalItem = SubtotalSinIva;
                            // The label depends only on the id, not on the rate, and the summing
                            // methods add both labels to the same buckets.
                            TipoImpuesto = peticion.IdImpuesto == 1 ? "12%" : "15%";
                            #endregion
                            break;
                        case 2://IVA 0%
                            #region IVA 0%
                            // Zero-rated lines set only SubtotalItem, so SubtotalSinIva stays 0
                            // and the discount below reduces SubtotalItem alone.
                            SubtotalItem = (peticion.PrecioManual > 0 && peticion.PrecioManual != null) ? ((decimal)peticion.PrecioManual * peticion.Cantidad) : (peticion.Precio * peticion.Cantidad);
                            TipoImpuesto = "0%";
                            #endregion
                            break;
                        case 3://No posee IVA
                            #region Sin impuesto
                            // SubtotalNoObjetoIva keeps the undiscounted amount; only SubtotalItem
                            // is reduced by the discount later.
                            SubtotalNoObjetoIva += (peticion.PrecioManual > 0 && peticion.PrecioManual != null) ? ((decimal)peticion.PrecioManual * peticion.Cantidad) : (peticion.Precio * peticion.Cantidad);
                            SubtotalItem = SubtotalNoObjetoIva;
                            TipoImpuesto = "NO";
                            #endregion
                            break;
                    }
                }

                #region Asignar total a la respuesta
                // The label is chosen by comparing the date with FechaInicio15SRI, independently
                // of the item's own tax; the summing methods use it for the document's IVA
                // captions.
                response.ImpuestoAplica = peticion.Fecha.Date >= FechaInicio15SRI ? "15%" : "12%";

                response.SubtotalItem = SubtotalItem;
                // SubtotalItemIva carries the tax for both the 12% and 15% cases.
                response.SubtotalItemIva = SubtotalItemIva12;
                response.SubtotalItemIva8 = SubtotalItemIva8;
                response.SubtotalItemIva5 = SubtotalItemIva5;
                response.TipoImpuesto = TipoImpuesto;


                response.SubtotalSinIva = SubtotalSinIva;
                response.SubtotalNoObjetoIva = SubtotalNoObjetoIva;
                // The 8% and 5% tax amounts are exposed under two property names each with the
                // same values; the callers' running total reads SubtotalIva8 and SubtotalIva5.
                response.SubtotalIva8 = SubtotalItemIva8;
                response.SubtotalIva5 = SubtotalItemIva5;

                //DESCUENTO
                if (PorcentajeDescuento != null && PorcentajeDescuento > 0)
                {
                    // The discount comes off after the tax, which was already computed on the
                    // discounted base. Continuing the example, 30 × 10/100 = 3, so SubtotalItem
                    // becomes 27 and TotalDescuentoItem 3.
                    decimal TotalDescuento = response.SubtotalItem * (decimal)(PorcentajeDescuento / porcentajeDesc);
                    response.SubtotalItem = response.SubtotalItem - TotalDescuento;
                    response.TotalDescuentoItem = TotalDescuento;
                    // Only the taxed cases set SubtotalSinIva, so zero-rated and non-taxable lines
                    // keep it at 0 instead of having the discount subtracted from it.
                    if (SubtotalSinIva > 0)
                    {
                        response.SubtotalSinIva = response.SubtotalSinIva - TotalDescuento;
                        response.TotalDescuentoItem = TotalDescuento;
                    }
                }
                #endregion


                return response;
            }
            catch (Exception e)
            {
                // Only the message is logged; the caller gets a generic failure, and the exception
                // itself goes no further.
                _logger.Error(e.Message);
                return new DocumentoElectronicoSubtotalesRespuesta { Exitoso = false, Mensaje = "Error al obtener subtotal del producto." };
            }
        }

        /// <summary>
        /// Sums a document's lines by calling CalcularSubtotalProducto for each item and routing
        /// each result by its TipoImpuesto. One failed line stops the loop, and the whole call
        /// returns a failure response instead of partial totals.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(
    List<ItemDocumentCabeceraModel> items, Int64 IdEmpresa)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta tots = new DocumentoElectronicoTotalesRespuesta();

                foreach (ItemDocumentCabeceraModel item in items)
                {
                    // IdImpuesto is passed along, but CalcularSubtotalProducto replaces it with
                    // the value found in the database.
                    DocumentoElectronicoSubtotalesPeticion peticion = new DocumentoElectronicoSubtotalesPeticion
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.ValorDescuento,
                        IdImpuesto = item.IdImpuesto,
                        Precio = item.Precio,
                    };
                    // Dates in 2020 or earlier, including an unset default DateTime, fall back to
                    // the current time, which then decides both the tax lookup and the 12%/15%
                    // label.
                    peticion.Fecha = item.Fecha.Year > 2020 ? item.Fecha : DateTime.Now;
                    DocumentoElectronicoSubtotalesRespuesta resp = CalcularSubtotalProducto(peticion, IdEmpresa);
                    // Throwing here sends control to this method's own catch, which swaps the
                    // detail for a generic message.
                    if (!resp.Exitoso)
                        throw new Exception(resp.Mensaje);
                    // Overwritten for every item, so the captions follow the last line's date.
                    tots.SubtotalIVA = "Subtotal " + resp.ImpuestoAplica;
                    tots.SimboloIVA = "IVA " + resp.ImpuestoAplica;

                    // The 12% and 15% lines share the same taxed buckets. Taxed buckets take
                    // SubtotalSinIva, already net of discount, while the 0% and non-taxable
                    // buckets take SubtotalItem. An empty TipoImpuesto matches no case.
                    switch (resp.TipoImpuesto)
                    {
                        case "5%":
                            tots.SubtotalItemsMasIva5 += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva5 += resp.SubtotalItemIva5;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "8%":
                            tots.SubtotalItemsMasIva8 += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva8 += resp.SubtotalItemIva8;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "12%":
                            tots.SubtotalItemsMasIva += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva += resp.SubtotalItemIva;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "15%":
                            tots.SubtotalItemsMasIva += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva += resp.SubtotalItemIva;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "0%":
                            tots.SubtotalItemsCeroIva += resp.SubtotalItem;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "NO":
                            tots.SubtotalItemsNoGrabaIva += resp.SubtotalItem;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                    }

                    // The line total is the net amount plus every tax part; for the 15% example,
                    // 27 + 4.05 = 31.05. At most one tax field is nonzero per line.
                    tots.TotalDocumentoElectronico += resp.SubtotalItem + resp.SubtotalItemIva + resp.SubtotalIva8 + resp.SubtotalIva5;
                }

                return tots;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new DocumentoElectronicoTotalesRespuesta { Exitoso = false, Mensaje = "Error al calcular totales de items seleccionados" };
            }
        }

        /// <summary>
        /// Same summation for API callers, with four differences. The company comes from the user's
        /// active UsuariosxEmpresas link, and the discount is read from Descuento. The item date is
        /// used as given with no fallback, and SubtotalIVA is never set.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItemsApi(
    List<ItemDocumentCabeceraModel> items, Int64 idUsuario)
        {
            try
            {
                DocumentoElectronicoTotalesRespuesta tots = new DocumentoElectronicoTotalesRespuesta();

                // Takes the first active link, so a user with several active companies gets
                // whichever one the query returns first.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);

                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

                foreach (ItemDocumentCabeceraModel item in items)
                {
                    DocumentoElectronicoSubtotalesPeticion peticion = new DocumentoElectronicoSubtotalesPeticion
                    {
                        Cantidad = item.Cantidad,
                        IdProducto = item.IdProducto,
                        Precio = item.Precio,
                        PrecioManual = item.PrecioManual,
                        PorcentajeDescuento = item.Descuento,
                        Fecha = item.Fecha
                    };
                    DocumentoElectronicoSubtotalesRespuesta resp = CalcularSubtotalProducto(peticion, empresa.IdEmpresa);
                    if (!resp.Exitoso)
                        throw new Exception(resp.Mensaje);

                    // Only SimboloIVA is set here, and it still reflects the last item.
                    tots.SimboloIVA = "IVA " + resp.ImpuestoAplica;

                    // The case order differs from CalcularTotalesItems, but each label goes to the
                    // same buckets.
                    switch (resp.TipoImpuesto)
                    {
                        case "5%":
                            tots.SubtotalItemsMasIva5 += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva5 += resp.SubtotalItemIva5;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "8%":
                            tots.SubtotalItemsMasIva8 += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva8 += resp.SubtotalItemIva8;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "12%":
                            tots.SubtotalItemsMasIva += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva += resp.SubtotalItemIva;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "0%":
                            tots.SubtotalItemsCeroIva += resp.SubtotalItem;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "NO":
                            tots.SubtotalItemsNoGrabaIva += resp.SubtotalItem;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                        case "15%":
                            tots.SubtotalItemsMasIva += resp.SubtotalSinIva;
                            tots.SubtotalItemsIva += resp.SubtotalItemIva;
                            tots.TotalDescuento += resp.TotalDescuentoItem;
                            break;
                    }

                    tots.TotalDocumentoElectronico += resp.SubtotalItem + resp.SubtotalItemIva + resp.SubtotalIva8 + resp.SubtotalIva5;
                }

                return tots;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new DocumentoElectronicoTotalesRespuesta { Exitoso = false, Mensaje = "Error al calcular totales de items seleccionados" };
            }
        }

        #endregion

        #region PERSONAS

        /// <summary>
        /// Registers a person for the current user's company, refusing a RUC that is already active
        /// in that company.
        /// </summary>
        public RegistroPersonaRespuestaModel CrearPersona(ItemPersonaViewModel modelo)
        {
            try
            {
                var IdUsuario = _currentUser.Identity.GetUserId<Int64>();
                // The company is found through its owning IdUsuario, not through UsuariosxEmpresas
                // as in CalcularTotalesItemsApi.
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The duplicate check looks only at active records, so an inactive person with the
                // same RUC does not block a new one.
                var EmpresaBuscada = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.Ruc == modelo.Ruc);

                if (EmpresaBuscada == null)
                {
                    Persona p = new Persona();
                    p.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
                    p.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
                    // Identificacion is left empty, and the RUC also fills NumIdentificacion.
                    p.Identificacion = "";
                    p.Ruc = modelo.Ruc;
                    p.RazonSocial = modelo.RazonSocial;
                    p.NombreComercial = modelo.NombreComercial;
                    p.Direccion = modelo.Direccion;
                    p.Telefono = modelo.Telefono;
                    p.Extranjero = modelo.Extranjero;
                    p.Correo = modelo.Correo;
                    p.Correo2 = modelo.Correo2;
                    p.IdUsuario = IdUsuario;
                    p.EsAgenteRetencion = modelo.EsAgenteRetencion;
                    p.IdRegimen = modelo.IdRegimen;
                    p.NumIdentificacion = modelo.Ruc;
                    // IdTipoIdentificacion is copied only when positive, so a null or zero value
                    // leaves the entity's default.
                    if (modelo.IdTipoIdentificacion != null && modelo.IdTipoIdentificacion > 0)
                    {
                        p.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
                    }
                    p.EsCliente = modelo.EsCliente;
                    p.EsProveedor = modelo.EsProveedor;
                    p.IdEmpresa = Empresa.IdEmpresa;
                    p.Activo = true;
                    p.FechaCreacion = DateTime.Now;
                    p.UsuarioCreacion = "SYSTEM";
                    _context.Personas.Add(p);
                    _context.SaveChanges();
                    // IdPersona is read after SaveChanges, which is when Entity Framework fills in
                    // a store-generated key.
                    return new RegistroPersonaRespuestaModel { IdPersona = p.IdPersona, NombrePersona = p.Ruc + " " + p.RazonSocial, Mensaje = "Se registro exitosamente persona con RUC" + p.Ruc + "." };
                }
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = "La persona ya se encuentra registrada." };
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                // Unlike the totals methods, this returns the raw exception message to the caller.
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = e.Message };
            }
        }


        #endregion


        /// <summary>
        /// Reads a stored PDF or XML for a document, naming the file by its ClaveAccesoXML. Any
        /// failure, including a missing document or file, returns null, so callers must check for
        /// it.
        /// </summary>
        public DescargarArchivoFacturaModel DownloadFile(Int64 IdDocumentoCabecera, string extension)
        {
            try
            {
                DescargarArchivoFacturaModel respuesta = new DescargarArchivoFacturaModel();
                DocumentoCabecera documentoCabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                string fileName = "";
                string filePath = "";
                // Only the exact string pdf selects the PDF folder; any other extension value
                // reads from the authorised XML folder.
                if (extension == "pdf")
                {
                    fileName = documentoCabecera.ClaveAccesoXML + ".pdf";
                    filePath = "C:\\PruebasFacturacion\\pdf\\";
                }
                else
                {
                    fileName = documentoCabecera.ClaveAccesoXML + ".xml";
                    filePath = "C:\\PruebasFacturacion\\documentosautorizados\\";
                }

                // The whole file is loaded into memory before the method returns.
                byte[] fileBytes = System.IO.File.ReadAllBytes(filePath + fileName);
                var tipoMime = System.Web.MimeMapping.GetMimeMapping(filePath);

                var cd = new System.Net.Mime.ContentDisposition
                {
                    FileName = fileName,
                    Inline = true, // false = prompt the user for downloading;  true = browser to try to show the file inline
                };

                respuesta.Datos = fileBytes;
                // Ruta receives only the file name, without the directory.
                respuesta.Ruta = fileName;
                return respuesta;
            }
            catch (Exception)
            {

                return null;
            }
        }


    }
}
