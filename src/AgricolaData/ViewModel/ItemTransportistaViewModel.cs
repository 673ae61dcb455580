/*
 * A view copy of the Transportista fields without the audit columns. IdTransportista is
 * non-nullable and defaults to 0, while IdTipoIdentificacion stays nullable as in the entity.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemTransportistaViewModel
    {
        public string Correo { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long IdTransportista { get; set; }
        public string Identificacion { get; set; }
        public string Matricula { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
    }
}
