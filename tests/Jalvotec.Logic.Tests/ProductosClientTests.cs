/*
 * Checks ProductosClient against the test database that BaseDatosPrueba prepares. Most tests
 * create a product through the client and read it back with another client call. When a tax
 * changes, the test also reads the ImpuestoByDates rows directly through ApoloData.Context. Two
 * builders supply a fixed view-model product and a fixed API product. The CrearProducto helper
 * follows creation with GetProductos(...).Single() to recover the new id, so a test may call it
 * only once. Other tests cover validation messages, an absent id, establishment filtering with the
 * company's decimal setting, and refusal to read or change another company's product.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Logic.Productos;
using System;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class ProductosClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// The tax id defaults to 1, which the listing names "IVA 12%" with a value of 12. Tests
        /// pass 2 to switch the product to "IVA 0%", or 0 to leave the tax unselected and trigger
        /// the validation message.
        /// </summary>
        private static ItemProductoViewModel Producto(long idImpuesto = 1) => new ItemProductoViewModel
        {
            Codigo = "P001", Nombre = "Cemento", Precio = 8.5m, IdTipoArticulo = 1, IdUnidadMedida = 1, IdCategoria = 1, IdImpuesto = idImpuesto, ProductoIva = true
        };

        /// <summary>
        /// Leave idProducto null to create and set it to edit. The type 2 and tax 2 values come
        /// back unchanged from GetDatosProductoApi, and tax 2 gives a ValorImpuesto of 0 in
        /// GetProductos.
        /// </summary>
        private static RegistrarProductoModel ProductoApi(long? idProducto = null) => new RegistrarProductoModel
        {
            IdUsuario = IdUsuario, IdProducto = idProducto, Codigo = "S001", Nombre = "Transporte", Precio = 20m, IdTipoArticulo = 2, IdUnidadMedida = 1, IdImpuesto = 2
        };

        private long CrearProducto(long idImpuesto = 1)
        {
            new ProductosClient().CrearProducto(Producto(idImpuesto));
            // Single() throws if the user already has another product, so this works only on the
            // first product of a test.
            return new ProductosClient().GetProductos(IdUsuario).Single().IdProducto.Value;
        }

        // The taxes by date of the product, the active one last.
        private static (long? IdImpuesto, bool Activo, DateTime? FechaInicio)[] ImpuestosPorFecha(long idProducto)
        {
            // Tuple literals are not allowed in expression trees, so ToList runs the query first
            // and the projection happens in memory. Ordering by Activo puts false rows before true
            // ones, and the id keeps creation order among rows with equal flags.
            using (var context = new ApoloData.Context())
                return context.ImpuestoByDates.Where(c => c.IdProducto == idProducto).OrderBy(c => c.Activo).ThenBy(c => c.IdImpuestoByDate).ToList()
                    .Select(c => (c.IdImpuesto, c.Activo, c.FechaInicio)).ToArray();
        }

        [Fact]
        public void CrearProducto_LoRegistraConSuImpuestoPorFechaYListarProductosLoLista()
        {
            var respuesta = new ProductosClient().CrearProducto(Producto());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var lista = new ProductosClient().ListarProductos(null);
            var producto = lista.Productos.Single();
            // A single tuple comparison makes a failure report all five values together. With the
            // seeded company the list reports 2 decimals.
            Assert.Equal(("P001", 8.5m, "IVA 12%", "Unidad", 2), (producto.Codigo, producto.Precio, producto.NombreImpuesto, producto.NombredUnidadMedida, lista.NumDecimales));
            // IVA 12% (id 1) is recorded by date as IVA 15% (id 6) from April 2024.
            Assert.Equal(new (long?, bool, DateTime?)[] { (6, true, new DateTime(2024, 4, 1)) }, ImpuestosPorFecha(producto.IdProducto.Value));
        }

        [Fact]
        public void GetProductos_ListaLosProductosConLaTarifa()
        {
            CrearProducto();

            var producto = new ProductosClient().GetProductos(IdUsuario).Single();

            // ValorImpuesto is 12, the rate of tax id 1 itself, not the 15 of the by-date tax id 6
            // that creation records.
            Assert.Equal(("P001", 12m, Empresa.IdEmpresa), (producto.Codigo, producto.ValorImpuesto, producto.IdEmpresa.Value));
        }

        [Fact]
        public void CrearProductoApi_LoRegistraYGetDatosProductoApiLoDevuelve()
        {
            var respuesta = new ProductosClient().CrearProductoApi(ProductoApi());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var id = new ProductosClient().GetProductos(IdUsuario).Single().IdProducto;
            var datos = new ProductosClient().GetDatosProductoApi(new RegistrarProductoModel { IdUsuario = IdUsuario, IdProducto = id });
            Assert.Equal(("S001", "Transporte", 20m, 2L, 2L), (datos.Codigo, datos.Nombre, datos.Precio, datos.IdTipoArticulo, datos.IdImpuesto));
            // Unlike tax id 1, tax id 2 is recorded by date as itself, so the single row keeps id
            // 2.
            Assert.Equal(2, ImpuestosPorFecha(id.Value).Single().IdImpuesto);
        }

        [Fact]
        public void EditarProducto_CambiaLosDatosYElImpuestoPorFecha()
        {
            var modelo = Producto(2);
            modelo.IdProducto = CrearProducto();
            modelo.Nombre = "Cemento gris";

            var respuesta = new ProductosClient().EditarProducto(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var producto = new ProductosClient().ListarProductos(modelo.IdProducto).Productos.Single();
            Assert.Equal(("Cemento gris", "IVA 0%"), (producto.Nombre, producto.NombreImpuesto));
            // Editing to tax 2 keeps the earlier by-date row for id 6 and adds a row for id 2. The
            // helper's ordering lists the old row first.
            Assert.Equal(new long?[] { 6, 2 }, ImpuestosPorFecha(modelo.IdProducto.Value).Select(c => c.IdImpuesto));
            // Only the new row stays active, and the old one is kept with Activo set to false.
            Assert.Equal(new[] { false, true }, ImpuestosPorFecha(modelo.IdProducto.Value).Select(c => c.Activo));
        }

        [Fact]
        public void EditarProductoApi_CambiaLosDatos()
        {
            var respuesta = new ProductosClient().EditarProductoApi(ProductoApi(CrearProducto()));

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var producto = new ProductosClient().GetProductos(IdUsuario).Single();
            // The edit applied the API product's tax id 2, so the tariff drops from 12 to 0.
            Assert.Equal(("S001", "Transporte", 0m), (producto.Codigo, producto.Nombre, producto.ValorImpuesto));
        }

        [Fact]
        public void CargarCatalogosProducto_DevuelveUnidadesTiposEImpuestos()
        {
            var catalogos = new ProductosClient().CargarCatalogosProducto(IdUsuario);

            Assert.Equal("Unidad", catalogos.UnidadesMedida.Single().Nombre);
            Assert.Equal(new[] { "Bien", "Servicio" }, catalogos.TiposArticulos.Select(c => c.Nombre));
            // Tax id 6, the one used by date, carries a tariff of 15.
            Assert.Equal(15m, catalogos.TiposImpuestos.Single(c => c.IdImpuesto == 6).Tarifa);
        }

        /// <summary>
        /// Runs both deletion paths, the view-model one that takes only the id and the API one that
        /// also takes the user.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EliminarProducto_LoQuitaDeLaLista(bool api)
        {
            var id = CrearProducto();

            var exitoso = api ? new ProductosClient().EliminarProductoApi(id, IdUsuario).Exitoso : new ProductosClient().EliminarProducto(id).Exitoso;

            Assert.True(exitoso);
            // ListarProductos(null) lists every product the user can see, so an empty list means
            // the deleted one is no longer listed.
            Assert.Empty(new ProductosClient().ListarProductos(null).Productos);
        }

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuarioConectado()
        {
            Assert.Equal(IdUsuario, new ProductosClient().ConsultaUsuario().IdUsuario);
        }

        [Fact]
        public void CrearProducto_SinCatalogos_NoLoRegistra()
        {
            var modelo = Producto(0);
            modelo.IdTipoArticulo = 0;

            var respuesta = new ProductosClient().CrearProducto(modelo);

            Assert.False(respuesta.Exitoso);
            // The message joins one sentence per missing catalog, each ending in a space: first
            // the article type zeroed above, then the tax zeroed by Producto(0).
            Assert.Equal("Debe de seleccionar el TIPO DE ARTICULO al registrar el nuevo item. Debe de seleccionar el IMPUESTO para el nuevo item. ", respuesta.Mensaje);
            Assert.Empty(new ProductosClient().GetProductos(IdUsuario));
        }

        [Fact]
        public void ProductoInexistente_NoSeEncuentra()
        {
            var buscado = new RegistrarProductoModel { IdUsuario = IdUsuario, IdProducto = 99 };

            Assert.False(new ProductosClient().GetDatosProductoApi(buscado).Exitoso);
            Assert.False(new ProductosClient().EditarProductoApi(buscado).Exitoso);
            // Producto() leaves IdProducto unset, so this edit names no existing product.
            Assert.False(new ProductosClient().EditarProducto(Producto()).Exitoso);
            Assert.False(new ProductosClient().EliminarProducto(99).Exitoso);
            Assert.False(new ProductosClient().EliminarProductoApi(99, IdUsuario).Exitoso);
            Assert.Empty(new ProductosClient().ListarProductos(99).Productos);
        }

        /// <summary>
        /// A null setting and a setting of 1 both come back as 2 decimals, while 4 is kept as 4.
        /// </summary>
        [Theory]
        [InlineData(null, 2)]
        [InlineData(1, 2)]
        [InlineData(4, 4)]
        public void ListarProductos_UsuarioDeUnEstablecimiento_SoloVeLosSuyosConLosDecimalesDeLaEmpresa(int? decimales, int esperados)
        {
            // The changes are saved and the context is disposed before any client call, so the
            // clients see the restricted user and the new decimal setting.
            using (var context = new ApoloData.Context())
            {
                var usuario = context.UsuariosxEmpresas.Single();
                (usuario.TodosEstablecimientos, usuario.IdEstablecimiento) = (false, 5);
                context.Empresas.Single().NumDecimales = decimales;
                context.SaveChanges();
            }
            new ProductosClient().CrearProductoApi(ProductoApi());
            new ProductosClient().CrearProducto(Producto());

            var lista = new ProductosClient().ListarProductos(null);

            // Only the view-model product P001 is listed. The API product S001 is left out of
            // ListarProductos for this user.
            Assert.Equal("P001", lista.Productos.Single().Codigo);
            Assert.Equal((esperados, esperados), (lista.NumDecimales, lista.Productos[0].NumDecimales));
            // GetProductos still returns both products, so it does not apply the establishment
            // restriction.
            Assert.Equal(2, new ProductosClient().GetProductos(IdUsuario).Count);
        }

        [Fact]
        public void ProductoDeOtraEmpresa_NoSeLeeEditaNiElimina()
        {
            var otra = new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now };
            // Later lines use otra.IdEmpresa, so this save must fill in the new company's id.
            DatosEmpresa.Guardar(c => c.Empresas.Add(otra));
            var ajeno = DatosEmpresa.Producto(otra.IdEmpresa, "Ajeno").IdProducto;
            var modelo = Producto();
            modelo.IdProducto = ajeno;

            Assert.False(new ProductosClient().EditarProducto(modelo).Exitoso);
            Assert.False(new ProductosClient().EditarProductoApi(ProductoApi(ajeno)).Exitoso);
            Assert.False(new ProductosClient().GetDatosProductoApi(ProductoApi(ajeno)).Exitoso);
            Assert.False(new ProductosClient().EliminarProducto(ajeno).Exitoso);
            Assert.False(new ProductosClient().EliminarProductoApi(ajeno, IdUsuario).Exitoso);
            // Reading the row directly shows that name, company and active flag are unchanged, so
            // neither edit nor either delete touched it.
            var guardado = DatosEmpresa.Leer(c => c.Productos.Find(ajeno));
            Assert.Equal(("Ajeno", otra.IdEmpresa, true), (guardado.Nombre, guardado.IdEmpresa, guardado.Activo));
        }
    }
}
