/*
 * Manages a company's products through Entity Framework: it lists, creates, edits, reads and
 * soft-deletes products, and keeps a dated history of each product's tax. Some methods take the
 * acting user from the web request captured at construction; the methods ending in Api take the
 * user id from their arguments, and their writes that change data run inside a database
 * transaction. Every create and edit saves the product first and then calls
 * RegistroEdicionImpuestoPorFecha, which needs the saved product's id. All methods share one
 * context, so anything it tracks is written by the next SaveChanges from any of them. Most
 * failures are logged and returned as responses with Exitoso false; ListarProductos returns null
 * instead, and GetProductos and CargarCatalogosProducto let exceptions reach the caller.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Base.Infraestructure.Data;
using Jalvotec.Logic.General;
using Jalvotec.Models;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Jalvotec.Logic.Productos
{
    public class ProductosClient
    {
        /// <summary>
        /// Named logger; every catch block below writes to it.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// One context per instance, shared by every method, so a single ProductosClient keeps one
        /// unit of work and its change tracking.
        /// </summary>
        private ApoloData.Context _context;
        /// <summary>
        /// Read by the non-Api methods to find the acting user's id; the Api methods ignore it and
        /// take the id from their arguments.
        /// </summary>
        private IPrincipal _currentUser;
        /// <summary>
        /// Reads HttpContext.Current while constructing, so an instance can only be built while a
        /// web request is being handled; outside one, HttpContext.Current is null and construction
        /// throws.
        /// </summary>
        public ProductosClient()
        {
            _logger = LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = HttpContext.Current.User;
        }

        /// <summary>
        /// Passing null or a value of 0 or less lists every visible product, and a positive id
        /// narrows the list to that product. Any exception is logged and null is returned, so
        /// callers must check for null.
        /// </summary>
        public ListarProductosViewModel ListarProductos(long? IdProducto)
        {
            try
            {
                var respuesta = new ListarProductosViewModel();
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The company comes from the user's active row in UsuariosxEmpresas, unlike the
                // create, edit and delete methods, which match Empresas.IdUsuario directly.
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa);
                List<Producto> productos = new List<Producto>();
                var NumeroDecimales = 2;
                // Null or values up to 2 become 2, and larger values pass through unchanged. For
                // example, NumDecimales 1 gives 2 and NumDecimales 4 gives 4.
                if (Empresa.NumDecimales != null && (Empresa.NumDecimales <= 2))
                {
                    NumeroDecimales = 2;
                }
                else
                {
                    NumeroDecimales = Empresa.NumDecimales ?? 2;
                }
                // A user marked for all establishments, or with no establishment, sees the whole
                // company. If the user is limited to establishments but IdEstablecimiento is 0 or
                // negative, neither branch runs and the list stays empty.
                if (UsuarioxEmpresa.TodosEstablecimientos == true || UsuarioxEmpresa.IdEstablecimiento == null)
                {
                    //Buscara todos los productos registrados en la empresa
                    productos = _context.Productos.Where(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa).ToList();
                }
                else if (UsuarioxEmpresa.IdEstablecimiento > 0)
                {
                    //Filtrara los productos por establecimiento actual
                    productos = _context.Productos.Where(c => c.Activo && c.IdEstablecimiento == UsuarioxEmpresa.IdEstablecimiento && c.IdEmpresa == Empresa.IdEmpresa).ToList();
                }

                //Opcion si se desea buscar un producto en especifico
                if (IdProducto != null && IdProducto > 0)
                {
                    // Filters the rows already loaded into memory. An id that exists but was left
                    // out above, such as a product of another establishment, yields an empty list
                    // rather than an error.
                    productos = productos.Where(c => c.Activo == true && c.IdProducto == IdProducto && c.IdEmpresa == Empresa.IdEmpresa).ToList();
                }
                else
                {
                    productos = productos.Where(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa).ToList();
                }
                // A missing unit of measure gives an empty name, and a null PrecioManual becomes
                // false. Every item carries the same decimal count as the response itself.
                respuesta.Productos = productos.Select(c => new ItemProductoViewModel
                {
                    IdProducto = c.IdProducto,
                    IdTipoArticulo = c.IdTipoArticulo,
                    IdCategoria = c.IdCategoria,
                    IdUnidadMedida = c.IdUnidadMedida,
                    NombredUnidadMedida = c.UnidadMedida?.Nombre ?? "",
                    IdImpuesto = c.IdImpuesto,
                    NombreImpuesto = c.Impuesto.Nombre,
                    Codigo = c.Codigo,
                    Nombre = c.Nombre,
                    Precio = c.Precio,
                    NumDecimales = NumeroDecimales,
                    CodigoAuxiliar = c.CodigoAuxiliar,
                    Descripcion = c.Descripcion,
                    ProductoIva = c.ProductoIva,
                    PrecioManual = c.PrecioManual ?? false
                }).ToList();
                // Also set on the response, so the caller has the decimal count even when
                // Productos is empty.
                respuesta.NumDecimales = NumeroDecimales;
                return respuesta;
            }
            catch (Exception ex)
            {
                // Only the message is logged here; the stack trace is lost.
                _logger.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the company whose Empresas.IdUsuario equals the given id and returns its active
        /// products, with the tax rate copied into ValorImpuesto. There is no try block, so query
        /// errors reach the caller.
        /// </summary>
        public List<RegistrarProductoModel> GetProductos(long idUsuario)
        {
            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
            // The projection runs inside the database query, so only the listed columns and the
            // tax's Tarifa are read.
            var result = _context.Productos
                .Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa)
                .Select(x => new RegistrarProductoModel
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
                    IdEmpresa = x.IdEmpresa,
                    ValorImpuesto = x.Impuesto.Tarifa
                }).ToList();
            return result;
        }

        /// <summary>
        /// Creates a product for the current user's company and records its tax history. It returns
        /// Exitoso false with concatenated messages when required selections are missing, or with
        /// the exception message when anything throws.
        /// </summary>
        public ModeloBaseRespuesta CrearProducto(ItemProductoViewModel modelo) 
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                // The company is found through Empresas.IdUsuario, while the establishment comes
                // from UsuariosxEmpresas on the next lookup.
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var NumeroDecimales = empresa.NumDecimales ?? 2;
                ModeloBaseRespuesta respuesta = new ModeloBaseRespuesta()
                {
                    Exitoso = true,
                    Mensaje = ""
                };

                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                // All four checks run before returning, so a model missing both unit and category
                // gets both messages in one Mensaje, each ending in a space.
                if (modelo.IdTipoArticulo <= 0) { respuesta.Exitoso = false; respuesta.Mensaje += "Debe de seleccionar el TIPO DE ARTICULO al registrar el nuevo item. "; }
                if (modelo.IdUnidadMedida <= 0) { respuesta.Exitoso = false; respuesta.Mensaje += "Debe de seleccionar la UNIDAD DE MEDIDA al registrar el nuevo item. "; }
                if (modelo.IdCategoria <= 0) { respuesta.Exitoso = false; respuesta.Mensaje += "Debe de seleccionar la CATEGORIA al registrar el nuevo item. "; }
                if (modelo.IdImpuesto <= 0) { respuesta.Exitoso = false; respuesta.Mensaje += "Debe de seleccionar el IMPUESTO para el nuevo item. "; }

                // Returns before anything is added to the context, so a rejected model writes
                // nothing.
                if (!respuesta.Exitoso) return respuesta;

                Producto productos = new Producto();
                productos.Codigo = modelo.Codigo;
                productos.Nombre = modelo.Nombre;
                productos.Precio = modelo.Precio;
                productos.CodigoAuxiliar = modelo.CodigoAuxiliar;
                productos.Descripcion = modelo.Descripcion;
                productos.ProductoIva = modelo.ProductoIva;
                productos.IdEmpresa = empresa.IdEmpresa;
                productos.IdTipoArticulo = modelo.IdTipoArticulo;
                productos.IdUnidadMedida = modelo.IdUnidadMedida;
                productos.IdCategoria = modelo.IdCategoria;
                productos.IdImpuesto = modelo.IdImpuesto;
                productos.PrecioManual = modelo.PrecioManual;
                // Only an explicit false ties the product to the user's establishment; any other
                // value leaves it visible to the whole company (IdEstablecimiento null).
                if(UsuarioxEmpresa.TodosEstablecimientos == false)
                    productos.IdEstablecimiento = UsuarioxEmpresa.IdEstablecimiento;
                else
                    productos.IdEstablecimiento = null;
                productos.Activo = true;
                productos.FechaCreacion = DateTime.Now;
                productos.UsuarioCreacion = "SYSTEM";
                // Saving before the tax history is what gives the product the IdProducto that
                // RegistroEdicionImpuestoPorFecha copies into its rows.
                _context.Productos.Add(productos);
                _context.SaveChanges();
                // Uses the tax id from the request rather than the product, although the two are
                // equal here because it was copied at the assignment above.
                RegistroEdicionImpuestoPorFecha(productos, modelo.IdImpuesto);
                _context.SaveChanges();
                return respuesta;
            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, this one logs the stack trace as well as the
                // message.
                _logger.Error("ProductoClient" + ex.Message + " ST: " + ex.StackTrace);
                return new ModeloBaseRespuesta 
                {
                    Exitoso = false,
                    Mensaje = ex.Message
                };
            } 
        }

        /// <summary>
        /// Replaces a product's current tax history with one new active record. Active records
        /// whose end date is today or later are marked deleted, and a record is added that starts
        /// at a computed date and ends ten years from now. The method saves by itself, so callers
        /// that also call SaveChanges afterwards find these rows already written.
        /// </summary>
        public void RegistroEdicionImpuestoPorFecha(Producto producto, long IdImpuesto)
        {

            DateTime firstdate = new DateTime(2024, 4, 1);            
            // TruncateTime compares dates only, so a record ending today still counts as current
            // and is closed. ToList loads the rows into the context, so the deactivation below is
            // tracked and saved.
            var ImpuestoByDates = _context.ImpuestoByDates.Where(e => e.Activo && e.IdProducto == producto.IdProducto && DbFunctions.TruncateTime(e.FechaFin) >= DbFunctions.TruncateTime(DateTime.Now)).ToList();

            // An IdImpuesto of 1 is stored as 6. This happens before the next check, so 1 never
            // reaches the 2/3 branch.
            if (IdImpuesto == 1) IdImpuesto = 6;
            // For ids 2 and 3 the start date is moved back only inside a 90-day window after the
            // fixed date. For example, a call 30 days after that date starts the record 90 days
            // before now, which is 60 days before the fixed date. Outside the window, and for
            // every other id, the record starts on the fixed date.
            if (IdImpuesto == 3 || IdImpuesto == 2) 
            {
                if (DateTime.Now <= firstdate.AddDays(90))
                {
                    firstdate = DateTime.Now.AddDays(-90);
                }
            }

            // The two branches add identical records; the only difference is that this one first
            // closes the current ones.
            if (ImpuestoByDates.Count() > 0)
            {
                // Soft delete: records are kept and only flagged inactive, with the deleting user
                // and time stamped.
                ImpuestoByDates.ForEach(delegate (ImpuestoByDate e) {e.Activo = false; e.UsuarioEliminacion = "SYSTEM"; e.FechaEliminacion = DateTime.Now; });

                ImpuestoByDate impuestoByDate = new ImpuestoByDate
                {
                    IdProducto = producto.IdProducto,
                    IdImpuesto = IdImpuesto,
                };
                impuestoByDate.Activo = true;
                impuestoByDate.FechaRegistro = DateTime.Now;
                impuestoByDate.FechaInicio = firstdate;
                // The new record stays current for ten years from this moment, so the lookup above
                // will find it on any later edit.
                impuestoByDate.FechaFin = DateTime.Now.AddYears(10);
                impuestoByDate.UsuarioRegistro = "SYSTEM";
                _context.ImpuestoByDates.Add(impuestoByDate);
                _context.SaveChanges();
            }
            else
            {
                // A product with no current history, such as a new one, just gets the first
                // record.
                ImpuestoByDate impuestoByDate = new ImpuestoByDate
                {
                    IdProducto = producto.IdProducto,
                    IdImpuesto = IdImpuesto,
                };
                impuestoByDate.Activo = true;
                impuestoByDate.FechaRegistro = DateTime.Now;
                impuestoByDate.FechaInicio = firstdate;
                impuestoByDate.FechaFin = DateTime.Now.AddYears(10);
                impuestoByDate.UsuarioRegistro = "SYSTEM";
                _context.ImpuestoByDates.Add(impuestoByDate);
                _context.SaveChanges();
            }
        }

        /// <summary>
        /// API counterpart of CrearProducto. It takes the user id from the model, skips the
        /// validation messages, and leaves IdEstablecimiento unset. The product and its tax history
        /// are committed together in one transaction.
        /// </summary>
        public RegistrarProductoModel CrearProductoApi(RegistrarProductoModel modelo)
        {
            // Leaving the using block without Commit, as the catch path does, disposes the
            // transaction and rolls back the product insert.
            using (var transaccion = _context.Database.BeginTransaction())
            {
                try
                {
                    var respuesta = new RegistrarProductoModel();
                    // Value throws when IdUsuario is null; the exception is caught below and
                    // returned as a failed response.
                    var IdUsuario = modelo.IdUsuario.Value;
                    var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                    var NumeroDecimales = empresa.NumDecimales ?? 2;


                    Producto productos = new Producto();
                    productos.Codigo = modelo.Codigo;
                    productos.Nombre = modelo.Nombre;
                    productos.Precio = modelo.Precio;
                    productos.CodigoAuxiliar = modelo.CodigoAuxiliar;
                    productos.Descripcion = modelo.Descripcion;
                    productos.ProductoIva = modelo.ProductoIva;
                    productos.IdEmpresa = empresa.IdEmpresa;
                    // Optional ids are copied only when positive; otherwise the entity keeps its
                    // default value.
                    if (modelo.IdUnidadMedida != null && modelo.IdUnidadMedida > 0)
                    {
                        productos.IdUnidadMedida = modelo.IdUnidadMedida;
                    }
                    if (modelo.IdTipoArticulo > 0)
                    {
                        productos.IdTipoArticulo = modelo.IdTipoArticulo;
                    }
                    if (modelo.IdCategoria != null && modelo.IdCategoria > 0)
                    {
                        productos.IdCategoria = modelo.IdCategoria;
                    }
                    if (modelo.IdImpuesto > 0)
                    {
                        productos.IdImpuesto = modelo.IdImpuesto;
                    }
                    productos.PrecioManual = modelo.PrecioManual;
                    productos.Activo = true;
                    productos.FechaCreacion = DateTime.Now;
                    productos.UsuarioCreacion = "SYSTEM";
                    _context.Productos.Add(productos);
                    _context.SaveChanges();
                    _context.SaveChanges();

                    // Passes the tax id stored on the product, so a value of 0 or less in the
                    // request does not reach the tax history.
                    RegistroEdicionImpuestoPorFecha(productos, productos.IdImpuesto);

                    // Commit comes after the tax history, so a failure there leaves no product row
                    // behind. On success an empty model is returned.
                    transaccion.Commit();
                    return new RegistrarProductoModel();
                }
                catch (Exception ex)
                {
                    // Failure returns a model carrying only Exitoso false and the exception
                    // message.
                    _logger.Error(ex.Message);
                    return new RegistrarProductoModel 
                    { 
                        Exitoso = false,
                        Mensaje = ex.Message,
                    };
                }
            }
        }

        /// <summary>
        /// Updates an active product of the current user's company. A product that is not found, is
        /// inactive or belongs to another company comes back as null, and the exception that
        /// follows is returned as a failed response.
        /// </summary>
        public ModeloBaseRespuesta EditarProducto(ItemProductoViewModel modelo) 
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The company filter keeps a user from editing another company's product even with
                // a valid id.
                Producto productos = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == modelo.IdProducto && c.IdEmpresa == empresa.IdEmpresa);
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                if (empresa == null || empresa.NumDecimales <= 0 || empresa.NumDecimales > 2)
                {
                    var NumeroDecimales = empresa.NumDecimales.Value;
                }
                productos.Codigo = modelo.Codigo;
                productos.Nombre = modelo.Nombre;
                productos.Precio = modelo.Precio;
                productos.CodigoAuxiliar = modelo.CodigoAuxiliar;
                productos.Descripcion = modelo.Descripcion;
                productos.ProductoIva = modelo.ProductoIva;

                // The establishment is overwritten only for a user limited to a positive
                // establishment; otherwise the product keeps its current one.
                if (UsuarioxEmpresa.TodosEstablecimientos == false && UsuarioxEmpresa.IdEstablecimiento != null && UsuarioxEmpresa.IdEstablecimiento > 0)
                {
                    productos.IdEstablecimiento = UsuarioxEmpresa.IdEstablecimiento;
                }
                productos.IdEmpresa = empresa.IdEmpresa;
                if (modelo.IdUnidadMedida != null && modelo.IdUnidadMedida > 0)
                {
                    productos.IdUnidadMedida = modelo.IdUnidadMedida;
                }
                if (modelo.IdTipoArticulo > 0)
                {
                    productos.IdTipoArticulo = modelo.IdTipoArticulo;
                }
                if (modelo.IdCategoria != null && modelo.IdCategoria > 0)
                {
                    productos.IdCategoria = modelo.IdCategoria;
                }
                if (modelo.IdImpuesto > 0)
                {
                    productos.IdImpuesto = modelo.IdImpuesto;
                }
                productos.PrecioManual = modelo.PrecioManual;
                productos.Activo = true;
                productos.FechaModificacion = DateTime.Now;
                productos.UsuarioModificacion = "SYSTEM";
                _context.SaveChanges();
                // Runs on every edit, even when the tax did not change, so each save closes the
                // current history record and starts a new one.
                RegistroEdicionImpuestoPorFecha(productos, productos.IdImpuesto);
                _context.SaveChanges();
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new ModeloBaseRespuesta
                {
                    Exitoso = false,
                    Mensaje = ex.Message,
                };
            }
        }
        /// <summary>
        /// API counterpart of EditarProducto with the user id taken from the model. It does not
        /// touch IdEstablecimiento, and the update and tax history commit together or roll back
        /// together.
        /// </summary>
        public RegistrarProductoModel EditarProductoApi(RegistrarProductoModel modelo)
        {
            using (var transaccion = _context.Database.BeginTransaction())
            {
                try
                {
                    var IdUsuario = modelo.IdUsuario.Value;
                    var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                    var productos = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == modelo.IdProducto && c.IdEmpresa == empresa.IdEmpresa);

                    if (empresa == null || empresa.NumDecimales <= 0 || empresa.NumDecimales > 2)
                    {
                        var NumeroDecimales = empresa.NumDecimales.Value;
                    }
                    productos.Codigo = modelo.Codigo;
                    productos.Nombre = modelo.Nombre;
                    productos.Precio = modelo.Precio;
                    productos.CodigoAuxiliar = modelo.CodigoAuxiliar;
                    productos.Descripcion = modelo.Descripcion;
                    productos.ProductoIva = modelo.ProductoIva;
                    productos.IdEmpresa = empresa.IdEmpresa;
                    if (modelo.IdUnidadMedida != null && modelo.IdUnidadMedida > 0)
                    {
                        productos.IdUnidadMedida = modelo.IdUnidadMedida;
                    }
                    if (modelo.IdTipoArticulo > 0)
                    {
                        productos.IdTipoArticulo = modelo.IdTipoArticulo;
                    }
                    if (modelo.IdCategoria != null && modelo.IdCategoria > 0)
                    {
                        productos.IdCategoria = modelo.IdCategoria;
                    }
                    if (modelo.IdImpuesto > 0)
                    {
                        productos.IdImpuesto = modelo.IdImpuesto;
                    }
                    productos.PrecioManual = modelo.PrecioManual;
                    productos.Activo = true;
                    productos.FechaModificacion = DateTime.Now;
                    productos.UsuarioModificacion = "SYSTEM";
                    // The product must be saved before the tax history call so that both changes
                    // fall under the same transaction commit.
                    _context.SaveChanges();

                    RegistroEdicionImpuestoPorFecha(productos, productos.IdImpuesto);
                    transaccion.Commit();
                    return new RegistrarProductoModel();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    // An explicit rollback, unlike CrearProductoApi, which relies on disposal.
                    transaccion.Rollback();
                    return new RegistrarProductoModel
                    {
                        Exitoso = false,
                        Mensaje = ex.Message,
                    };
                }
            }
        }
        /// <summary>
        /// Fills the incoming model with the stored product's fields and returns that same
        /// instance. Fields not copied below, such as PrecioManual, keep whatever the caller sent.
        /// </summary>
        public RegistrarProductoModel GetDatosProductoApi(RegistrarProductoModel modelo)
        {
            try
            {
                // Value throws when IdUsuario is null, which ends in a failed response rather than
                // an unhandled exception.
                var IdUsuario = modelo.IdUsuario.Value;
                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var productos = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == modelo.IdProducto && c.IdEmpresa == empresa.IdEmpresa);

                if (empresa == null || empresa.NumDecimales <= 0 || empresa.NumDecimales > 2)
                {
                    var NumeroDecimales = empresa.NumDecimales.Value;
                }
                // Throws when the product was not found for this company; the catch turns that
                // into Exitoso false with the exception message.
                modelo.Codigo = productos.Codigo;
                modelo.Nombre = productos.Nombre;
                modelo.Precio = productos.Precio;
                modelo.CodigoAuxiliar = productos.CodigoAuxiliar;
                modelo.Descripcion = productos.Descripcion;
                modelo.ProductoIva = productos.ProductoIva;
                modelo.IdEmpresa = empresa.IdEmpresa;
                modelo.IdUnidadMedida = productos.IdUnidadMedida;
                modelo.IdTipoArticulo = productos.IdTipoArticulo;
                modelo.IdCategoria = productos.IdCategoria;
                modelo.IdImpuesto = productos.IdImpuesto;

                return modelo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                return new RegistrarProductoModel
                {
                    Exitoso = false,
                    Mensaje = ex.Message,
                };
            }
        }


        /// <summary>
        /// Builds the option lists for the product form. Each list holds every active row of its
        /// table, and there is no try block, so database errors reach the caller.
        /// </summary>
        public CatalogosProductoModel CargarCatalogosProducto(long idUsuario)
        {
            CatalogosProductoModel lista = new CatalogosProductoModel();
            long idEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(x => x.IdEmpresa).FirstOrDefault();
            // Units are not filtered by company; each item carries its own IdEmpresa.
            lista.UnidadesMedida = _context.UnidadMedidas.Where(x => x.Activo).Select(x => new UnidadMedidaModel
            {
                Codigo = x.Codigo,
                IdUnidadMedida = x.IdUnidadMedida,
                Nombre = x.Nombre,
                IdEmpresa = x.IdEmpresa
            }).ToList();
            lista.TiposArticulos = _context.TipoArticulos.Where(x => x.Activo).Select(x => new TipoArticuloModel
            {
                CodigoArticulo = x.CodigoArticulo,
                IdTipoArticulo = x.IdTipoArticulo,
                Nombre = x.Nombre
            }).ToList();
            lista.TiposImpuestos = _context.Impuestos.Where(x => x.Activo).Select(x => new TipoImpuestoModel
            {
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                IdImpuesto = x.IdImpuesto,
                Tarifa = x.Tarifa
            }).ToList();
            return lista;
        }

        /// <summary>
        /// Soft-deletes a product by clearing Activo and stamping the deletion. Because every
        /// lookup in this class filters on Activo, the product disappears from them. A product that
        /// is missing, already deleted or of another company causes an exception that is returned
        /// as a failed response.
        /// </summary>
        public ModeloBaseRespuesta EliminarProducto(long IdProducto) 
        {
            try
            {
                long IdUsuario = _currentUser.Identity.GetUserId<long>();
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The company filter stops a user from deleting another company's product by id.
                var productos = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == IdProducto && c.IdEmpresa == empresa.IdEmpresa);
                productos.Activo = false;
                productos.FechaEliminacion = DateTime.Now;
                productos.UsuarioEliminacion = "SYSTEM";
                _context.SaveChanges();
                return new ModeloBaseRespuesta();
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
        /// API counterpart of EliminarProducto, with the user id passed in and the single update
        /// wrapped in a transaction.
        /// </summary>
        public RegistrarProductoModel EliminarProductoApi(long IdProducto, long idUsuario)
        {
            using (var transaccion = _context.Database.BeginTransaction())
            {
                try
                {
                    Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
                    var productos = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == IdProducto && c.IdEmpresa == empresa.IdEmpresa);
                    productos.Activo = false;
                    productos.FechaEliminacion = DateTime.Now;
                    productos.UsuarioEliminacion = "SYSTEM";
                    _context.SaveChanges();
                    // Commit only after the save succeeds; the catch rolls back explicitly.
                    transaccion.Commit();
                    return new RegistrarProductoModel();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    transaccion.Rollback();
                    return new RegistrarProductoModel
                    {
                        Exitoso = false,
                        Mensaje = ex.Message
                    };
                }
            }
        }


        /// <summary>
        /// Returns the current request user's id in a response. A failure, such as an id that
        /// cannot be read as a long, comes back as Exitoso false.
        /// </summary>
        public ModeloBaseRespuesta ConsultaUsuario() 
        {
            try
            {
                var respuesta = new ModeloBaseRespuesta();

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
                    Mensaje = ex.Message,
                };
            } 
        }

    }
}
