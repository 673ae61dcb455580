using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class RespuestaRecepcionSri
    {

    }
}
