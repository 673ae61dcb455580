/*
 * A flattened row that joins one point of sale with its establishment's code and name and the
 * company's RazonSocial and Ruc. Both ids are nullable and may be null.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemPuntoVentaViewModel
    {
        public string CodigoEstablecimiento { get; set; }
        public string CodigoPv { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public string NombreEstablecimiento { get; set; }
        public string NombrePv { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
    }
}
