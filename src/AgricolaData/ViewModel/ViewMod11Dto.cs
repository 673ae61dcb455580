/*
 * Carries one ClaveAcceso string and nothing else.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ViewMod11Dto
    {
        public string ClaveAcceso { get; set; }
    }
}
