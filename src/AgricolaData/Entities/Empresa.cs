/*
 * Entity for a company that issues documents. It holds its tax id, names, addresses and contacts,
 * tax-status flags and ids, decimal precision, image path and two legend texts. It is owned by the
 * user in IdUsuario and carries creation and change audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Empresa
    {
        [Key]
        public long IdEmpresa { get; set; }
        public bool Activo { get; set; }
        public string Ciudad { get; set; }
        public string Correo { get; set; }
        public string Direccion { get; set; }
        public bool EsAgenteRetencion { get; set; }
        public bool EsContribuyenteEspecial { get; set; }
        /// <summary>
        /// Nullable here, so unlike most entities a company may have no creation date.
        /// </summary>
        public DateTime? FechaCreacion { get; set; }
        public long? IdActividadEconomica { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoContribuyenteRimpe { get; set; }
        public long? IdTipoExportador { get; set; }
        /// <summary>
        /// Required owner; the example program fills it with the signed-in user's id.
        /// </summary>
        public long IdUsuario { get; set; }
        public bool? ImpresionPos { get; set; }
        public string Movil { get; set; }
        public string NombreActividadEconomica { get; set; }
        public string NombreComercial { get; set; }
        /// <summary>
        /// Nullable, so code reading it needs its own value when unset; the example stores 2.
        /// </summary>
        public int? NumDecimales { get; set; }
        public string NumeroResolucion { get; set; }
        public bool ObligadoLlevarContabilidad { get; set; }
        public string RazonSocial { get; set; }
        public string ResolucionContribuyenteEspecial { get; set; }
        public string Ruc { get; set; }
        public string RutaImagen { get; set; }
        public string Telefono { get; set; }
        public string UsuarioCreacion { get; set; }
        /// <summary>
        /// Lower-case names, kept as they stand; any mapping by name must use them exactly.
        /// </summary>
        public string leyendaestablecimientos { get; set; }
        public string leyendapuntoemision { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
    }
}
