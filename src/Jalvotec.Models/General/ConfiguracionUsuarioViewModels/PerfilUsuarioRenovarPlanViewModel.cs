/*
 * Profile view model extended with plan data: it repeats the taxpayer fields of
 * PerfilUsuarioModel, drops the Exitoso/Mensaje result pair, and adds plan start and end dates,
 * plan type, company id and logo/image fields.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General.ConfiguracionUsuarioViewModels
{
    public class PerfilUsuarioRenovarPlanViewModel
    {
        public bool AgenteRetencíon { get; set; }
        public string Ciudad { get; set; }
        public string Correo { get; set; }
        public string DireccionDomiciaria { get; set; }
        public bool EsContribuyenteEspecial { get; set; }
        public bool EsContribuyenteRimpe { get; set; }
        /// <summary>
        /// Both plan dates are nullable, so a profile can carry no plan period at all.
        /// </summary>
        public DateTime? FechaFinalPlan { get; set; }
        public DateTime? FechaInicioPlan { get; set; }
        public long? IdActividadEconomica { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdTipoContribuyenteRimpe { get; set; }
        public long? IdTipoExportador { get; set; }
        public long? IdTipoPlan { get; set; }
        /// <summary>
        /// IdUsuario is nullable here, unlike the non-nullable IdUsuario in PerfilUsuarioModel, so
        /// copying from this model into that one needs a null check.
        /// </summary>
        public long? IdUsuario { get; set; }
        /// <summary>
        /// LogoEmpresa, NombreImagen and RutaImagen are three separate strings describing the
        /// company image.
        /// </summary>
        public string LogoEmpresa { get; set; }
        public string Movil { get; set; }
        public string NombreComercial { get; set; }
        public string NombreImagen { get; set; }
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
