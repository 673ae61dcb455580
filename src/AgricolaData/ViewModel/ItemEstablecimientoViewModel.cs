/*
 * A view model for one establishment together with its owning company and person names, RUC, and
 * logo upload and logo path fields.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace AgricolaData.ViewModel
{
    public class ItemEstablecimientoViewModel
    {
        /// <summary>
        /// HttpPostedFileBase comes from System.Web, so this model depends on the classic ASP.NET
        /// form-posting pipeline to receive the uploaded logo file.
        /// </summary>
        public HttpPostedFileBase ArchivoLogo { get; set; }
        public string Codigo { get; set; }
        public string Direccion { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPersona { get; set; }
        public string Nombre { get; set; }
        public string NombreEmpresa { get; set; }
        public string NombreImagen { get; set; }
        public string NombrePersona { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string RutaLogo { get; set; }
        public string RutaWebLogo { get; set; }
    }
}
