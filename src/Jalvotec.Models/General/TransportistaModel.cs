/*
 * Carrier entry: a non-nullable id, its RazonSocial and the owning company id.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class TransportistaModel
    {
        public long? IdEmpresa { get; set; }
        public long IdTransportista { get; set; }
        public string RazonSocial { get; set; }
    }
}
