/*
 * Data holder for a hierarchy level: number, name, unique name, cardinality and numeric type;
 * Member.Level refers to one.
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
