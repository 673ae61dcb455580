/*
 * Payment method catalog entry: code, name and a nullable id.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class FormaPagoModel
    {
        public string Codigo { get; set; }
        public long? IdFormaPago { get; set; }
        public string Nombre { get; set; }
    }
}
