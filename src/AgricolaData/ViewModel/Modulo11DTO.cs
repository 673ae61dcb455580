/*
 * Holds eight parts, from Ambiente to TipoComprobante, all typed as strings so leading zeros are
 * kept. No length or digit checks happen here.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class Modulo11DTO
    {
        public string Ambiente { get; set; }
        public string Digito8 { get; set; }
        public string Fecha { get; set; }
        public string PtoEmision { get; set; }
        public string RucEmpresa { get; set; }
        public string Secuencial { get; set; }
        public string Sucursal { get; set; }
        public string TipoComprobante { get; set; }
    }
}
