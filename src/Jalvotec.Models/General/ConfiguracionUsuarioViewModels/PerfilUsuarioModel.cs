/*
 * User profile data for one taxpayer, covering identity, contact details, tax status and number
 * formatting, and doubling as a result object through Exitoso and Mensaje.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class PerfilUsuarioModel
    {
        public bool AgenteRetencíon { get; set; }
        public string Ciudad { get; set; }
        public string Correo { get; set; }
        public string DireccionDomiciaria { get; set; }
        public bool EsContribuyenteEspecial { get; set; }
        public bool EsContribuyenteRimpe { get; set; }
        /// <summary>
        /// Exitoso defaults to true, so a new instance reads as a success until some code sets it
        /// to false and fills Mensaje.
        /// </summary>
        public bool Exitoso { get; set; } = true;
        public long? IdActividadEconomica { get; set; }
        /// <summary>
        /// The RIMPE type and exporter type ids are nullable, so a profile can leave either catalog
        /// unselected.
        /// </summary>
        public long? IdTipoContribuyenteRimpe { get; set; }
        public long? IdTipoExportador { get; set; }
        public long IdUsuario { get; set; }
        public string Mensaje { get; set; }
        public string Movil { get; set; }
        public string NombreComercial { get; set; }
        /// <summary>
        /// NumDecimales is nullable, so an unset preference stays distinguishable from zero
        /// decimals.
        /// </summary>
        public int? NumDecimales { get; set; }
        public string NumeroEstablecimientos { get; set; }
        public string NumeroPuntoEmision { get; set; }
        public string NumerodeResolucion { get; set; }
        public bool ObligadollevarContabilidad { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string RutaImagen { get; set; }
        public string Telefono { get; set; }
    }
}
