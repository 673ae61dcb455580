/*
 * Builds read-only catalog lists (products, establishments, points of sale, people, taxes,
 * retention codes and percentages) from one database context, projecting entities into model
 * objects, mostly limited to active rows. Most lists are scoped to a company, which is either
 * passed in or looked up from the user's first active user-company link. GetCatalogosApi and
 * GetCatalogosRetencionApi bundle several of these queries into one CatalogosApiModel. The two
 * "sin aplicar" methods list authorized invoices or purchase settlements from a date range whose
 * sequence number no active, non-annulled credit note references. All methods share the context
 * created in the constructor, so one instance reads through one context.
 */
using AgricolaData.Entities;
using NLog;
using Jalvotec.Models.General;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Jalvotec.Models.NotaCredito;

namespace Jalvotec.Logic
{
    public class CatalogosClient
    {
        /// <summary>
        /// Set from the "AppDomainLog" logger in the constructor.
        /// </summary>
        Logger _logger;

        /// <summary>
        /// Created once per instance and queried by every method, so all results of one instance
        /// come through the same context.
        /// </summary>
        readonly ApoloData.Context _context;
        /// <summary>
        /// Captured from the current HTTP request when the instance is built, not read again later.
        /// </summary>
        private readonly IPrincipal _currentUser;

        /// <summary>
        /// HttpContext.Current is null outside an ASP.NET request, so building this class there
        /// throws a NullReferenceException on the user lookup.
        /// </summary>
        public CatalogosClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");

            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
        }

        /// <summary>
        /// Returns true when at least one product that GetProductos returns for this company and
        /// user uses the given tax id. The full product list is loaded into memory before Any runs,
        /// so the cost grows with the company's product count.
        /// </summary>
        public bool GetProductosImpuesto(long IdEmpresa, long IdImpuesto, long? IdUsuario = null)
        {
            return GetProductos(IdEmpresa, IdUsuario).Any(e => e.IdImpuesto == IdImpuesto);
        }

        public List<ProductoModel> GetProductos(long IdEmpresa, long? IdUsuario = null)
        {
            var productos = new List<ProductoModel>();
            if (IdUsuario != null && IdUsuario > 0)
            {
                // Takes the first active link for this user without filtering by IdEmpresa, so the
                // establishment settings come from whichever company link the database returns
                // first.
                var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                // A null link makes this comparison false rather than throwing, and the
                // null-conditional in the next condition also handles it, so control reaches the
                // final else branch.
                if (usuario?.TodosEstablecimientos == true)
                {
                    productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa)
                    .Select(x => new ProductoModel()
                    {
                        Codigo = x.Codigo,
                        CodigoAuxiliar = x.CodigoAuxiliar,
                        Descripcion = x.Descripcion,
                        IdCategoria = x.IdCategoria,
                        IdImpuesto = x.IdImpuesto,
                        IdProducto = x.IdProducto,
                        IdTipoArticulo = x.IdTipoArticulo,
                        IdUnidadMedida = x.IdUnidadMedida,
                        Nombre = x.Nombre,
                        Precio = x.Precio,
                        ProductoIva = x.ProductoIva,
                        PrecioManual = x.PrecioManual
                    })
                    .ToList();
                }
                else if (usuario?.IdEstablecimiento != null && usuario.IdEstablecimiento > 0)
                {
                    productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa && x.IdEstablecimiento == usuario.IdEstablecimiento)
                    .Select(x => new ProductoModel()
                    {
                        Codigo = x.Codigo,
                        CodigoAuxiliar = x.CodigoAuxiliar,
                        Descripcion = x.Descripcion,
                        IdCategoria = x.IdCategoria,
                        IdImpuesto = x.IdImpuesto,
                        IdProducto = x.IdProducto,
                        IdTipoArticulo = x.IdTipoArticulo,
                        IdUnidadMedida = x.IdUnidadMedida,
                        Nombre = x.Nombre,
                        Precio = x.Precio,
                        ProductoIva = x.ProductoIva,
                        PrecioManual = x.PrecioManual
                    }).ToList();
                }
                else
                {
                    productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa)
                    .Select(x => new ProductoModel()
                    {
                        Codigo = x.Codigo,
                        CodigoAuxiliar = x.CodigoAuxiliar,
                        Descripcion = x.Descripcion,
                        IdCategoria = x.IdCategoria,
                        IdImpuesto = x.IdImpuesto,
                        IdProducto = x.IdProducto,
                        IdTipoArticulo = x.IdTipoArticulo,
                        IdUnidadMedida = x.IdUnidadMedida,
                        Nombre = x.Nombre,
                        Precio = x.Precio,
                        ProductoIva = x.ProductoIva,
                        PrecioManual = x.PrecioManual
                    }).ToList();
                }
            }
            else
            {
                productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa)
                .Select(x => new ProductoModel()
                {
                    Codigo = x.Codigo,
                    CodigoAuxiliar = x.CodigoAuxiliar,
                    Descripcion = x.Descripcion,
                    IdCategoria = x.IdCategoria,
                    IdImpuesto = x.IdImpuesto,
                    IdProducto = x.IdProducto,
                    IdTipoArticulo = x.IdTipoArticulo,
                    IdUnidadMedida = x.IdUnidadMedida,
                    Nombre = x.Nombre,
                    Precio = x.Precio,
                    ProductoIva = x.ProductoIva,
                    PrecioManual = x.PrecioManual
                }).ToList();
            }

            return productos;
        }

        /// <summary>
        /// Searches active company products by a case-insensitive substring of "Nombre - Codigo".
        /// When IdUsuario is null or not positive, the method returns an empty list without
        /// querying.
        /// </summary>
        public List<ProductoModel> GetProductosBusqueda(long IdEmpresa, string texto, long? IdUsuario = null)
        {
            var productos = new List<ProductoModel>();
            if (IdUsuario != null && IdUsuario > 0)
            {
                // The looked-up link is not used by the query below, so the search covers the
                // whole company regardless of the user's establishment.
                var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                // The name shown in search results combines name and code, so the text can match
                // either part. Example: "Arroz" with code "A01" becomes "Arroz - A01", and a
                // search for "a01" finds it.
                productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa)
                  .Select(x => new ProductoModel()
                  {
                      Codigo = x.Codigo,
                      CodigoAuxiliar = x.CodigoAuxiliar,
                      Descripcion = x.Descripcion,
                      IdCategoria = x.IdCategoria,
                      IdImpuesto = x.IdImpuesto,
                      IdProducto = x.IdProducto,
                      IdTipoArticulo = x.IdTipoArticulo,
                      IdUnidadMedida = x.IdUnidadMedida,
                      Nombre = x.Nombre + " - " + x.Codigo,
                      Precio = x.Precio,
                      ProductoIva = x.ProductoIva,
                      PrecioManual = x.PrecioManual
                  }).ToList();

                // Filtering runs in memory after ToList. A null texto throws here, and so does a
                // product whose Nombre becomes null in the projection, because ToLower is called
                // on both.
                productos = productos.Where(x => x.Nombre.ToLower().Contains(texto.ToLower())).ToList();

            }

            return productos;
        }

        /// <summary>
        /// Builds the catalog bundle for a user's company. When the user has no active link, emp
        /// takes the default long value and every company-scoped list is filtered by that id.
        /// </summary>
        public CatalogosApiModel GetCatalogosApi(long idUsuario)
        {
            var catalogos = new CatalogosApiModel();
            var emp = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(c => c.IdEmpresa).FirstOrDefault();
            catalogos.Establecimientos = _context.Establecimientos.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new EstablecimientoModel()
                {
                    Codigo = x.Codigo,
                    Direccion = x.Direccion,
                    IdEmpresa = x.IdEmpresa,
                    IdEstablecimiento = x.IdEstablecimiento,
                    Nombre = x.Nombre
                }).ToList();
            // Uses the same query as Establecimientos but stores it as a separate list, so origin
            // and destination pickers each get their own copy.
            catalogos.EstablecimientosDestino = _context.Establecimientos.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new EstablecimientoModel()
                {
                    Codigo = x.Codigo,
                    Direccion = x.Direccion,
                    IdEmpresa = x.IdEmpresa,
                    IdEstablecimiento = x.IdEstablecimiento,
                    Nombre = x.Nombre
                }).ToList();
            // RazonSocial is overwritten with "Identificacion RazonSocial" so the display text
            // shows both the id number and the name.
            catalogos.Transportistas = _context.Transportistas.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new TransportistaModel()
                {
                    RazonSocial = x.Identificacion + " " + x.RazonSocial,
                    IdEmpresa = x.IdEmpresa,
                    IdTransportista = x.IdTransportista
                }).ToList();
            catalogos.PuntosVenta = _context.PuntoVentas.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new PuntoVentaModel()
                {
                    Codigo = x.Codigo,
                    IdEmpresa = x.IdEmpresa,
                    IdEstablecimiento = x.IdEstablecimiento,
                    Nombre = x.Nombre,
                    IdPuntoVenta = x.IdPuntoVenta
                }).ToList();
            // Payment methods are not filtered by company, so every company gets the same list.
            catalogos.FormasPago = _context.FormaPagos.Where(x => x.Activo == true)
               .Select(x => new FormaPagoModel()
               {
                   Codigo = x.Codigo,
                   Nombre = x.Nombre,
                   IdFormaPago = x.IdFormaPago
               }).ToList();

            // The Ruc field holds "Ruc RazonSocial" as display text, not the bare identifier.
            catalogos.Personas = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == emp)
            .Select(x => new PersonaModel()
            {
                IdEmpresa = x.IdEmpresa,
                IdPersona = x.IdPersona,
                Ruc = x.Ruc + " " + x.RazonSocial
            }).ToList();

            // ValorTarifa comes from the product's Impuesto navigation property, which adds a join
            // inside the query.
            catalogos.Productos = _context.Productos.Where(x => x.Activo == true && x.IdEmpresa == emp)
               .Select(x => new ProductoModel()
               {
                   Codigo = x.Codigo,
                   CodigoAuxiliar = x.CodigoAuxiliar,
                   Descripcion = x.Descripcion,
                   IdCategoria = x.IdCategoria,
                   IdImpuesto = x.IdImpuesto,
                   IdProducto = x.IdProducto,
                   IdTipoArticulo = x.IdTipoArticulo,
                   IdUnidadMedida = x.IdUnidadMedida,
                   Nombre = x.Nombre,
                   Precio = x.Precio,
                   ProductoIva = x.ProductoIva,
                   PrecioManual = x.PrecioManual,
                   ValorTarifa = x.Impuesto.Tarifa,
               }).ToList();

            // Taxes are global, like payment methods.
            catalogos.Impuestos = _context.Impuestos.Where(x => x.Activo == true)
            .Select(x => new ImpuestoModel()
            {
                IdImpuesto = x.IdImpuesto,
                CodigoImpuesto = x.Codigo,
                NombreImpuesto = x.Nombre,
                Tarifa = x.Tarifa
            }).ToList();

            // No date range is passed, so both related-document lists only hold documents created
            // today.
            catalogos.DocumentosLiquidacionesRelacionados = ListarLiquidacionesSinAplicarNc(emp);

            catalogos.DocumentosFacturaRelacionados = ListarFacturasSinAplicarNc(emp);

            return catalogos;
        }

        /// <summary>
        /// Builds a smaller bundle for retention documents. Establishments, points of sale and
        /// people are scoped to the user's company, while retention codes, retention types,
        /// emission types and document types are global active lists.
        /// </summary>
        public CatalogosApiModel GetCatalogosRetencionApi(long idUsuario)
        {
            var catalogos = new CatalogosApiModel();
            var emp = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(c => c.IdEmpresa).FirstOrDefault();
            catalogos.Establecimientos = _context.Establecimientos.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new EstablecimientoModel()
                {
                    Codigo = x.Codigo,
                    Direccion = x.Direccion,
                    IdEmpresa = x.IdEmpresa,
                    IdEstablecimiento = x.IdEstablecimiento,
                    Nombre = x.Nombre
                }).ToList();

            catalogos.PuntosVenta = _context.PuntoVentas.Where(x => x.Activo == true && x.IdEmpresa == emp)
                .Select(x => new PuntoVentaModel()
                {
                    Codigo = x.Codigo,
                    IdEmpresa = x.IdEmpresa,
                    IdEstablecimiento = x.IdEstablecimiento,
                    Nombre = x.Nombre,
                    IdPuntoVenta = x.IdPuntoVenta
                }).ToList();

            catalogos.Personas = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == emp)
            .Select(x => new PersonaModel()
            {
                IdEmpresa = x.IdEmpresa,
                IdPersona = x.IdPersona,
                Ruc = x.Ruc + " " + x.RazonSocial
            }).ToList();

            catalogos.CodigosRetencion = _context.CodigosRetencion.Where(x => x.Activo == true)
            .Select(x => new CodigoRetencionModel()
            {
                Codigo = x.Codigo,
                DescripcionRetencion = x.DescripcionRetencion,
                IdCodigoRetencion = x.IdCodigoRetencion,
                IdTipoRetencion = x.IdTipoRetencion
            }).ToList();

            catalogos.TiposRetencion = _context.TipoRetenciones.Where(x => x.Activo == true)
            .Select(x => new TipoRetencionModel()
            {
                Tipo = x.Tipo,
                IdTipoRetencion = x.IdTipoRetencion
            }).ToList();

            catalogos.TiposEmision = _context.TipoEmisiones.Where(x => x.Activo == true)
            .Select(x => new TipoEmisionModel()
            {
                Tipo = x.Tipo,
                IdTipoEmision = x.IdTipoEmision
            }).ToList();

            catalogos.TiposDocumentoObjeto = _context.TipoDocumentos.Where(x => x.Activo == true)
               .Select(x => new TipoDocumentoObjetoModel()
               {
                   Codigo = x.Codigo,
                   IdTipoDocumento = x.IdTipoDocumento,
                   Nombre = x.Nombre
               }).ToList();

            return catalogos;
        }

        /// <summary>
        /// Lists authorized, active invoices of the company that no active, non-annulled credit
        /// note references by sequence number, each returned as an id plus Secuencial.
        /// </summary>
        public List<DocumentosRelacionados> ListarFacturasSinAplicarNc(long IdEmpresa, DateTime? desde = null, DateTime? hasta = null)
        {
            var result = new List<DocumentosRelacionados>();

            // Finds the invoice document type by its exact name. The credit-note query below reads
            // IdTipoDocumento from this result.
            var tipoFactura = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Nombre == "Factura");

            // Loads every matching document header of the company into memory before any date
            // filtering, and skips headers flagged as loaded billing orders.
            var docFactura = _context.DocumentoCabecera.Where(c => c.Activo && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa && (c.EsOrdenFacturacionCargada == null || c.EsOrdenFacturacionCargada == false)).ToList();

            // Both bounds must be given. If either one is null, both are replaced with today.
            if (desde != null && hasta != null)
            {
                // Only the date part of FechaCreacion is compared, and headers without a creation
                // date are dropped. Pass bounds at midnight: a desde with a time of day leaves out
                // documents from its own day.
                docFactura = docFactura.Where(x => x.FechaCreacion.HasValue && x.FechaCreacion.Value.Date >= desde && x.FechaCreacion.Value.Date <= hasta).ToList();
            }
            else
            {
                desde = DateTime.Today;
                hasta = DateTime.Today;
                docFactura = docFactura.Where(x => x.FechaCreacion.HasValue && x.FechaCreacion.Value.Date >= desde && x.FechaCreacion.Value.Date <= hasta).ToList();
            }

            // Credit notes with no modified-document type are counted as well as those that point
            // to invoices.
            var docNcAnulada = _context.NotaCreditoCabeceras.Where(c => c.Activo && c.DocAnulado != true && (c.IdTipoDocumentoModificado == null || c.IdTipoDocumentoModificado == tipoFactura.IdTipoDocumento) && c.IdEmpresa == IdEmpresa).ToList();

            // A document is left out if any credit note's NumDocModificado equals its Secuencial.
            // Example: with credit notes for 001-001-000000010 and 000000012, invoices 10 and 12
            // are dropped and 11 is kept.
            foreach (var item in docFactura)
            {
                bool existeEnNotaCredito = false;
                foreach (var item2 in docNcAnulada)
                {
                    if (item.Secuencial == item2.NumDocModificado)
                    {
                        existeEnNotaCredito = true;
                    }
                }

                if (existeEnNotaCredito == false)
                {
                    DocumentosRelacionados doc = new DocumentosRelacionados();

                    doc.IdDocumentoCabeceraRelacionado = item.IdDocumentoCabecera;
                    doc.Secuencial = item.Secuencial;

                    result.Add(doc);
                }
            }

            return result;
        }

        /// <summary>
        /// Does the same job as ListarFacturasSinAplicarNc for purchase settlements, with two
        /// differences: there is no billing-order exclusion, and only credit notes whose
        /// modified-document type is the settlement type are counted.
        /// </summary>
        public List<Jalvotec.Models.NotaCredito.DocumentosRelacionados> ListarLiquidacionesSinAplicarNc(long IdEmpresa, DateTime? desde = null, DateTime? hasta = null)
        {
            var result = new List<Jalvotec.Models.NotaCredito.DocumentosRelacionados>();

            // The document type is matched by its exact display name, including the accent, so the
            // name stored in the database must match character for character.
            var tipoLiquidacion = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Nombre == "Liquidación de compra de bienes o servicios");

            var docLiquidacion = _context.DocumentoCabeceraLiquidaciones.Where(c => c.Activo && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa).ToList();

            if (desde != null && hasta != null)
            {
                docLiquidacion = docLiquidacion.Where(x => x.FechaCreacion.HasValue && x.FechaCreacion.Value.Date >= desde && x.FechaCreacion.Value.Date <= hasta).ToList();
            }
            else
            {
                desde = DateTime.Today;
                hasta = DateTime.Today;
                docLiquidacion = docLiquidacion.Where(x => x.FechaCreacion.HasValue && x.FechaCreacion.Value.Date >= desde && x.FechaCreacion.Value.Date <= hasta).ToList();
            }


            // Unlike the invoice version, credit notes with a null modified-document type do not
            // exclude settlements here.
            var docNcAnulada = _context.NotaCreditoCabeceras.Where(c => c.Activo && c.DocAnulado != true && c.IdTipoDocumentoModificado == tipoLiquidacion.IdTipoDocumento && c.IdEmpresa == IdEmpresa).ToList();

            foreach (var item in docLiquidacion)
            {
                bool existeEnNotaCredito = false;
                foreach (var item2 in docNcAnulada)
                {
                    if (item.Secuencial == item2.NumDocModificado)
                    {
                        existeEnNotaCredito = true;
                    }
                }

                if (existeEnNotaCredito == false)
                {
                    var doc = new Jalvotec.Models.NotaCredito.DocumentosRelacionados();

                    // The id comes from the settlement header's own key, but it is stored in the
                    // same field the invoice version uses.
                    doc.IdDocumentoCabeceraRelacionado = item.IdDocumentoCabeceraLiquidacion;
                    doc.Secuencial = item.Secuencial;

                    result.Add(doc);
                }
            }

            return result;
        }

        /// <summary>
        /// The id is an establishment id. Only active points of sale of that establishment are
        /// returned, with no company check.
        /// </summary>
        public List<PuntoVentaModel> GetPuntoVentaEstablecimiento(long id)
        {
            var result = _context.PuntoVentas.Where(x => x.Activo == true && x.IdEstablecimiento == id)
                   .Select(x => new PuntoVentaModel()
                   {
                       Codigo = x.Codigo,
                       IdEmpresa = x.IdEmpresa,
                       IdEstablecimiento = x.IdEstablecimiento,
                       Nombre = x.Nombre,
                       IdPuntoVenta = x.IdPuntoVenta
                   }).ToList();

            return result;
        }

        /// <summary>
        /// Returns active retention codes of one retention type, created before a cutoff that
        /// depends on AplicaDesde.
        /// </summary>
        public List<CodigoRetencionModel> GetCodigosRetencion(string tipoRetencion, string AplicaDesde)
        {

            // The short key "imp-renta" is turned into the type name stored in TipoRetencion.Tipo.
            // Any other value must already be a stored type name or nothing matches.
            if (tipoRetencion == "imp-renta")
            {
                tipoRetencion = "Impuesto a la Renta";
            }

            // The cutoff starts at a fixed first date and moves one month later when AplicaDesde
            // is on or after it. Documents dated from that date onward therefore also see codes
            // created during the following month.
            var fechaAplicacion = new DateTime(2024, 3, 1);
            // DateTime.Parse uses the current culture. A null AplicaDesde throws
            // ArgumentNullException, and an unparseable string throws FormatException.
            if (DateTime.Compare(DateTime.Parse(AplicaDesde), fechaAplicacion) >= 0)
            {
                fechaAplicacion = new DateTime(2024, 4, 1);
            }

            // The comparison is strictly less than, so a code created exactly at the cutoff
            // instant is left out.
            var result = _context.CodigosRetencion.Where(x => x.Activo == true && x.TipoRetencion.Tipo == tipoRetencion && x.FechaCreacion < fechaAplicacion)
                .Select(x => new CodigoRetencionModel()
                {
                    Codigo = x.Codigo,
                    DescripcionRetencion = x.DescripcionRetencion,
                    IdCodigoRetencion = x.IdCodigoRetencion,
                    IdTipoRetencion = x.IdTipoRetencion,
                    DescripcionTotal = x.Codigo + " - " + x.DescripcionRetencion
                }).ToList();

            return result;
        }

        /// <summary>
        /// Returns all active retention types, unscoped by company, the same list
        /// GetCatalogosRetencionApi fills.
        /// </summary>
        public List<TipoRetencionModel> GetTiposRetencion()
        {
            var result = _context.TipoRetenciones.Where(x => x.Activo == true)
              .Select(x => new TipoRetencionModel()
              {
                  Tipo = x.Tipo,
                  IdTipoRetencion = x.IdTipoRetencion
              }).ToList();

            return result;
        }

        /// <summary>
        /// Returns the active percentage options for one retention code. EsValorMaximo is passed
        /// through unchanged for the caller to interpret, and an unknown code yields an empty list.
        /// </summary>
        public List<PorcentajeCodigoRetencionModel> GetPorcentajeCodigoRetencion(long idCodigoRetencion)
        {
            var result = _context.PorcentajesCodigoRetencion.Where(x => x.Activo == true && x.IdCodigoRetencion == idCodigoRetencion)
                     .Select(x => new PorcentajeCodigoRetencionModel()
                     {
                         EsValorMaximo = x.EsValorMaximo,
                         IdCodigoRetencion = x.IdCodigoRetencion,
                         IdPorcentajeCodigoRetencion = x.IdPorcentajeCodigoRetencion,
                         Porcentaje = x.Porcentaje
                     }).ToList();

            return result;
        }
    }
}
