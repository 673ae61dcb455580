/*
 * Response model that adds a single decimal retained total to ModeloBaseRespuesta.
 */
using System;
using System.Collections.Generic;
using Jalvotec.Logic.General;

namespace Jalvotec.Models
{
    public class DocumentosRetencionesTotales : ModeloBaseRespuesta
    {
        public decimal TotalRetenido { get; set; }
    }
}
