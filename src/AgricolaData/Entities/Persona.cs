/*
 * Entity for a person or firm of a company, marked as customer, supplier or both by EsCliente and
 * EsProveedor. It belongs to the company in IdEmpresa and the user in IdUsuario. It holds
 * identification, names, contacts, address and tax flags, with creation, change and deletion audit
 * fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Persona
    {
        [Key]
        public long IdPersona { get; set; }
        public bool Activo { get; set; }
        public string Ciudad { get; set; }
        public string Correo { get; set; }
        public string Correo2 { get; set; }
        public string Direccion { get; set; }
        /// <summary>
        /// These two flags are bool?, so null means unset, while the other flags default to false.
        /// </summary>
        public bool? EsAgenteRetencion { get; set; }
        public bool EsCliente { get; set; }
        public bool? EsContribuyenteEspecial { get; set; }
        public bool EsProveedor { get; set; }
        public bool Extranjero { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        /// <summary>
        /// Required, unlike IdTipoIdentificacion, which may be null.
        /// </summary>
        public long IdTipoTipoPersona { get; set; }
        public long IdUsuario { get; set; }
        /// <summary>
        /// Identificacion, NumIdentificacion and Ruc are three separate strings; the example's
        /// CrearPersona call supplies Ruc.
        /// </summary>
        public string Identificacion { get; set; }
        public string Movil { get; set; }
        public string NombreComercial { get; set; }
        public string NumIdentificacion { get; set; }
        public string NumeroResolucion { get; set; }
        public bool ObligadoLlevarContabilidad { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string Telefono { get; set; }
        public string UsuarioCreacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public virtual TipoIdentificacion TipoIdentificacion { get; set; }
    }
}
