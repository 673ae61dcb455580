using AgricolaData.Entities;
using System;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class CatalogosClientTests : BaseDatosPrueba
    {
        // An authorized invoice and an authorized purchase settlement with the same number.
        private void Factura(string secuencial, DateTime fecha) => DatosEmpresa.Guardar(c =>
        {
            c.DocumentoCabecera.Add(new DocumentoCabecera { Activo = true, DocAutorizado = true, IdEmpresa = Empresa.IdEmpresa, Secuencial = secuencial, FechaCreacion = fecha });
            c.DocumentoCabeceraLiquidaciones.Add(new DocumentoCabeceraLiquidacion { Activo = true, DocAutorizado = true, IdEmpresa = Empresa.IdEmpresa, Secuencial = secuencial, FechaCreacion = fecha });
        });

        private void NotaCredito(string numDocModificado, long idTipoDocumentoModificado) => DatosEmpresa.Guardar(c => c.NotaCreditoCabeceras.Add(
            new NotaCreditoCabecera { Activo = true, IdEmpresa = Empresa.IdEmpresa, NumDocModificado = numDocModificado, IdTipoDocumentoModificado = idTipoDocumentoModificado, FechaCreacion = DateTime.Now }));

        [Fact]
        public void GetProductosYBusqueda_ListanLosProductosDeLaEmpresa()
        {
            DatosEmpresa.Producto(Empresa.IdEmpresa, "Cafe");
            DatosEmpresa.Producto(Empresa.IdEmpresa, "Azucar");
            // This product belongs to another company id and must not show in either list.
            DatosEmpresa.Producto(Empresa.IdEmpresa + 1, "Ajeno");

            Assert.Equal(new[] { "Cafe", "Azucar" }, new CatalogosClient().GetProductos(Empresa.IdEmpresa, IdUsuario).Select(p => p.Nombre));
            // A user with no active company link sees them as a caller with no user does.
            Assert.Equal(new[] { "Cafe", "Azucar" }, new CatalogosClient().GetProductos(Empresa.IdEmpresa, IdUsuario + 1).Select(p => p.Nombre));
            // "CAF" finds "Cafe" whatever the case. The name returned is the product name and its
            // code joined by " - ".
            Assert.Equal("Cafe - P-Cafe", new CatalogosClient().GetProductosBusqueda(Empresa.IdEmpresa, "CAF", IdUsuario).Single().Nombre);
        }

        [Theory]
        [InlineData(6, true)]
        [InlineData(2, false)]
        public void GetProductosImpuesto_DiceSiAlgunProductoLlevaElImpuesto(long idImpuesto, bool esperado)
        {
            // Only the product's tax id is set, so tax id 2 must give false because no product
            // carries it.
            DatosEmpresa.Producto(Empresa.IdEmpresa, "Cafe", idImpuesto: 6);

            Assert.Equal(esperado, new CatalogosClient().GetProductosImpuesto(Empresa.IdEmpresa, idImpuesto, IdUsuario));
        }

        [Fact]
        public void GetCatalogosApi_DevuelveLosCatalogosDeDocumentos()
        {
            var establecimiento = DatosEmpresa.Establecimiento(Empresa.IdEmpresa);
            DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, establecimiento.IdEstablecimiento);
            DatosEmpresa.Producto(Empresa.IdEmpresa, "Cafe");
            Factura("000000001", DateTime.Now);

            // Only the user id is passed; the establishments, points and documents all come back
            // for the test company.
            var catalogos = new CatalogosClient().GetCatalogosApi(IdUsuario);

            Assert.Equal("001", catalogos.Establecimientos.Single().Codigo);
            Assert.Equal("Caja 001", catalogos.PuntosVenta.Single().Nombre);
            // 15 is the tariff of the product's tax as DatosEmpresa.Producto creates it; nothing
            // here sets it.
            Assert.Equal(15m, catalogos.Productos.Single().ValorTarifa);
            Assert.Contains(catalogos.FormasPago, f => f.Codigo == "20");
            Assert.Contains(catalogos.Impuestos, i => i.NombreImpuesto == "IVA 15%");
            Assert.Equal("000000001", catalogos.DocumentosFacturaRelacionados.Single().Secuencial);
            Assert.Equal("000000001", catalogos.DocumentosLiquidacionesRelacionados.Single().Secuencial);
        }

        [Fact]
        public void GetCatalogosRetencionApiYGetTiposRetencion_DevuelvenLosCatalogos()
        {
            var catalogos = new CatalogosClient().GetCatalogosRetencionApi(IdUsuario);

            Assert.Contains(catalogos.CodigosRetencion, c => c.Codigo == "303");
            Assert.Equal(new[] { "Impuesto a la Renta", "IVA" }, catalogos.TiposRetencion.Select(t => t.Tipo));
            Assert.Equal(2, new CatalogosClient().GetTiposRetencion().Count);
            Assert.Equal("Normal", catalogos.TiposEmision.Single().Tipo);
            Assert.Contains(catalogos.TiposDocumentoObjeto, t => t.Codigo == "01" && t.Nombre == "Factura");
        }

        /// <summary>
        /// Code 3440 is created on 10 March 2024, so it counts for an application date of 15 March
        /// but not of 1 February. The IVA codes are asserted in the order returned.
        /// </summary>
        [Theory]
        [InlineData("imp-renta", "2024-02-01", "303 304 312 327 332")]
        [InlineData("imp-renta", "2024-03-15", "303 304 312 327 332 3440")]
        [InlineData("IVA", "2024-03-15", "9 10 1 2 3")]
        public void GetCodigosRetencion_PorTipoYFechaDeAplicacion(string tipo, string aplicaDesde, string esperados)
        {
            DatosEmpresa.Guardar(c => c.CodigosRetencion.Add(new CodigoRetencion { Activo = true, IdTipoRetencion = 1, Codigo = "3440", DescripcionRetencion = "Otras retenciones 2,75%", FechaCreacion = new DateTime(2024, 3, 10) }));

            var codigos = new CatalogosClient().GetCodigosRetencion(tipo, aplicaDesde);

            Assert.Equal(esperados, string.Join(" ", codigos.Select(c => c.Codigo)));
            // DescripcionTotal starts with the code followed by " - ".
            Assert.StartsWith(codigos[0].Codigo + " - ", codigos[0].DescripcionTotal);
        }

        [Fact]
        public void GetPorcentajeCodigoRetencion_DevuelveElPorcentajeDelCodigo()
        {
            // Asks for the retention code with id 2.
            var porcentaje = new CatalogosClient().GetPorcentajeCodigoRetencion(2).Single();

            Assert.Equal(0.08m, porcentaje.Porcentaje);
        }

        [Fact]
        public void ListarFacturasSinAplicarNc_OmiteLasQueTienenNotaDeCredito()
        {
            Factura("000000001", DateTime.Now);
            Factura("000000002", DateTime.Now);
            // Ten days old: outside the no-date (today only) list, inside the 30-day range.
            Factura("000000003", DateTime.Today.AddDays(-10));
            // Type 2 ties the credit note to the invoice 000000001, which drops out of both lists
            // below.
            NotaCredito("000000001", 2);

            var hoy = new CatalogosClient().ListarFacturasSinAplicarNc(Empresa.IdEmpresa);
            var mes = new CatalogosClient().ListarFacturasSinAplicarNc(Empresa.IdEmpresa, DateTime.Today.AddDays(-30), DateTime.Today);

            Assert.Equal("000000002", hoy.Single().Secuencial);
            Assert.Equal(new[] { "000000002", "000000003" }, mes.Select(d => d.Secuencial));
        }

        [Fact]
        public void ListarLiquidacionesSinAplicarNc_OmiteLasQueTienenNotaDeCredito()
        {
            Factura("000000001", DateTime.Now);
            Factura("000000002", DateTime.Now);
            NotaCredito("000000002", 1);

            var liquidaciones = new CatalogosClient().ListarLiquidacionesSinAplicarNc(Empresa.IdEmpresa);

            Assert.Equal("000000001", liquidaciones.Single().Secuencial);
        }

        [Fact]
        public void GetPuntoVentaEstablecimiento_ListaLosPuntosDelEstablecimiento()
        {
            var matriz = DatosEmpresa.Establecimiento(Empresa.IdEmpresa, "001");
            var sucursal = DatosEmpresa.Establecimiento(Empresa.IdEmpresa, "002");
            DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, matriz.IdEstablecimiento, "001");
            DatosEmpresa.PuntoVenta(Empresa.IdEmpresa, sucursal.IdEstablecimiento, "002");

            // Only the points of the given establishment come back, not every point of the
            // company.
            var puntos = new CatalogosClient().GetPuntoVentaEstablecimiento(sucursal.IdEstablecimiento);

            Assert.Equal("002", puntos.Single().Codigo);
        }
    }
}
