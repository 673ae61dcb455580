/*
 * Establishment entry owned by a company through IdEmpresa; PuntoVentaModel points back to it via
 * IdEstablecimiento.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class EstablecimientoModel
    {
        public string Codigo { get; set; }
        public string Direccion { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public string Nombre { get; set; }
    }
}
