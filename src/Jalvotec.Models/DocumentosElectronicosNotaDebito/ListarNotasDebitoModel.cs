/*
 * Wraps the Documentos list, which stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.DocumentosElectronicosNotaDebito
{
    public class ListarNotasDebitoModel
    {
        public List<NotaDebitoModel> Documentos { get; set; }
    }
}
