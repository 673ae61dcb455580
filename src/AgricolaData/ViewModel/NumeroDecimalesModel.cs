using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class NumeroDecimalesModel
    {
        public int NumDecimales { get; set; }
        public string codNumDecimales { get; set; }
    }
}
