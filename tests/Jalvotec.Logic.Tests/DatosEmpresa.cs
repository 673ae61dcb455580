/*
 * Static test helpers that each open a short-lived ApoloData.Context per call. Leer runs a query,
 * Guardar applies a change and saves, and the builders insert an active row for a company and
 * return it with its generated id. LogoSubido serves fixed bytes from memory in place of an
 * uploaded file.
 */
using AgricolaData.Entities;
using System;
using System.IO;
using System.Web;

namespace Jalvotec.Logic.Tests
{
    // Rows a company sets up before issuing documents: establishments, points of sale, products.
    public static class DatosEmpresa
    {
        public static T Leer<T>(Func<ApoloData.Context, T> consulta)
        {
            using (var context = new ApoloData.Context()) return consulta(context);
        }

        public static void Guardar(Action<ApoloData.Context> cambio)
        {
            // SaveChanges runs after the caller's change, so the change only has to modify tracked
            // entities.
            using (var context = new ApoloData.Context()) { cambio(context); context.SaveChanges(); }
        }

        public static Establecimiento Establecimiento(long idEmpresa, string codigo = "001")
        {
            using (var context = new ApoloData.Context())
            {
                // The creator id is fixed at 1, and the code also forms part of the name, e.g.
                // Matriz 002.
                var establecimiento = context.Establecimientos.Add(new Establecimiento { Activo = true, IdEmpresa = idEmpresa, IdUsuario = 1, Codigo = codigo, Nombre = "Matriz " + codigo, Direccion = "Quito", FechaCreacion = DateTime.Now });
                context.SaveChanges();
                return establecimiento;
            }
        }

        public static PuntoVenta PuntoVenta(long idEmpresa, long idEstablecimiento, string codigo = "001")
        {
            using (var context = new ApoloData.Context())
            {
                var puntoVenta = context.PuntoVentas.Add(new PuntoVenta { Activo = true, IdEmpresa = idEmpresa, IdEstablecimiento = idEstablecimiento, IdUsuario = 1, Codigo = codigo, Nombre = "Caja " + codigo, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                return puntoVenta;
            }
        }

        /// <summary>
        /// Defaults to tax id 6 and price 10 with ProductoIva set. The code is P- plus the name, so
        /// names must differ if products are looked up by code with Single.
        /// </summary>
        public static Producto Producto(long idEmpresa, string nombre, long idImpuesto = 6)
        {
            using (var context = new ApoloData.Context())
            {
                var producto = context.Productos.Add(new Producto { Activo = true, IdEmpresa = idEmpresa, Codigo = "P-" + nombre, Nombre = nombre, IdImpuesto = idImpuesto, IdTipoArticulo = 1, Precio = 10m, ProductoIva = true, FechaCreacion = DateTime.Now });
                context.SaveChanges();
                return producto;
            }
        }
    }

    // The uploaded logo as the web application hands it in.
    public class LogoSubido : HttpPostedFileBase
    {
        /// <summary>
        /// The length, the stream and the saved file all come from this one array, so they always
        /// agree.
        /// </summary>
        private readonly byte[] contenido = { 0x89, 0x50, 0x4E, 0x47 };
        public override string FileName => "mi logo.png";
        public override int ContentLength => contenido.Length;
        /// <summary>
        /// A new stream is made on each read, so every reader starts at the first byte.
        /// </summary>
        public override Stream InputStream => new MemoryStream(contenido);
        public override void SaveAs(string filename) => File.WriteAllBytes(filename, contenido);
    }
}
