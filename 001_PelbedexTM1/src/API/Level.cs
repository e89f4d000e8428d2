/*
 * Data shape for one hierarchy level: position, names, member count and type code.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class Level
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public int Cardinality { get; set; }
        public int Type { get; set; }
    }


}
