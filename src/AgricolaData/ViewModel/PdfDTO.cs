/*
 * Carries an int Id, a RucEmpresa string and a RutaPDF path string.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class PdfDTO
    {
        public int Id { get; set; }
        public string RucEmpresa { get; set; }
        public string RutaPDF { get; set; }
    }
}
