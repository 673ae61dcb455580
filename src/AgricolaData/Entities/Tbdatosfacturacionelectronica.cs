/*
 * Entity storing a user's signing file path in RutaFirma and that file's password in ClaveFirma.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Tbdatosfacturacionelectronica
    {
        [Key]
        public long IdTbdatosfacturacionelectronica { get; set; }
        public bool Activo { get; set; }
        public long IdUsuario { get; set; }
        public string RutaFirma { get; set; }
        public string ClaveFirma { get; set; }
    }
}
