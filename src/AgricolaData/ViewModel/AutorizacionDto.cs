using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class AutorizacionDto
    {
        public string Id { get; set; }
    }
}
