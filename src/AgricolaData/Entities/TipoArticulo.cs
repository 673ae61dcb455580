/*
 * Holds one stored row: a long [Key] identifier, an Activo flag, and the CodigoArticulo and Nombre
 * strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoArticulo
    {
        [Key]
        public long IdTipoArticulo { get; set; }
        public bool Activo { get; set; }
        public string CodigoArticulo { get; set; }
        public string Nombre { get; set; }
    }
}
