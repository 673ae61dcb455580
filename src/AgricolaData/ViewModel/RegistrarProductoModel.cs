using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class RegistrarProductoModel
    {
        public string Codigo { get; set; }
        public string CodigoAuxiliar { get; set; }
        public string Descripcion { get; set; }
        public bool Exitoso { get; set; }
        public long? IdCategoria { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdImpuesto { get; set; }
        public long? IdProducto { get; set; }
        public long IdTipoArticulo { get; set; }
        public long? IdUnidadMedida { get; set; }
        public long? IdUsuario { get; set; }
        public string Mensaje { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public bool ProductoIva { get; set; }
        public decimal? ValorImpuesto { get; set; }
    }
}
