/*
 * Entity linking an OrdenFacturacion, by IdOrdenFacturacion, to the id of a document generated
 * from it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class FilasOrdenFacturacion
    {
        [Key]
        public long IdFilasOrdenFacturacion { get; set; }
        public long IdDocumentoGenerado { get; set; }
        public virtual OrdenFacturacion OrdenFacturacion { get; set; }
        public long IdOrdenFacturacion { get; set; }
    }
}
