/*
 * Point of sale entry belonging to an establishment and a company, both linked by nullable ids.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class PuntoVentaModel
    {
        public string Codigo { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public string Nombre { get; set; }
    }
}
