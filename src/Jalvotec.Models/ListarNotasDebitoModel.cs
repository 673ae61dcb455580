using System;
using System.Collections.Generic;

namespace Jalvotec.Models
{
    public class ListarNotasDebitoModel
    {
        public string Documentos { get; set; }
    }
}
