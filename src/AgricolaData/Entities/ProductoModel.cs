/*
 * Plain product data holder with no key attribute, not exposed as a DbSet in Context. Its fields
 * match ItemProductoViewModel's, except that it has ValorTarifa and lacks the NombreImpuesto,
 * NombredUnidadMedida and NumDecimales fields.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.Entities
{
    public class ProductoModel
    {
        public string Codigo { get; set; }
        public string CodigoAuxiliar { get; set; }
        public string Descripcion { get; set; }
        public long? IdCategoria { get; set; }
        public long IdImpuesto { get; set; }
        public long? IdProducto { get; set; }
        public long IdTipoArticulo { get; set; }
        public long? IdUnidadMedida { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public bool ProductoIva { get; set; }
        public decimal? ValorTarifa { get; set; }
    }
}
