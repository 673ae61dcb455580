/*
 * A view model for one person record. It has contact strings, role flags, and nullable ids for
 * regime and identification type.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemPersonaViewModel
    {
        public string Correo { get; set; }
        public string Correo2 { get; set; }
        public string Direccion { get; set; }
        /// <summary>
        /// EsAgenteRetencion and EsContribuyenteEspecial are nullable. EsCliente, EsProveedor and
        /// Extranjero are plain bools that default to false.
        /// </summary>
        public bool? EsAgenteRetencion { get; set; }
        public bool EsCliente { get; set; }
        public bool? EsContribuyenteEspecial { get; set; }
        public bool EsProveedor { get; set; }
        public bool Extranjero { get; set; }
        public long? IdPersona { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        /// <summary>
        /// A non-nullable long, so it reads 0 when unset, unlike the nullable ids above.
        /// </summary>
        public long IdTipoTipoPersona { get; set; }
        public string NombreComercial { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string Telefono { get; set; }
    }
}
