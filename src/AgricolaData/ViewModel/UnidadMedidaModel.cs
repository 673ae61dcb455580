/*
 * A projection of UnidadMedida without Activo. Unlike in the entity, IdUnidadMedida here is
 * nullable, and so is IdEmpresa.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class UnidadMedidaModel
    {
        public string Codigo { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdUnidadMedida { get; set; }
        public string Nombre { get; set; }
    }
}
