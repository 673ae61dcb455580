/*
 * A single-property transfer object that carries an int Id and nothing else.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class AutorizacionDto
    {
        public int Id { get; set; }
    }
}
