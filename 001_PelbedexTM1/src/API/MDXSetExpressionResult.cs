/*
 * Result of a set expression: its ordinal, its cardinality and its tuples.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class MDXSetExpressionResult
    {
        public int Ordinal { get; set; }
        public int Cardinality { get; set; }
        public Tuple[] Tuples { get; set; }
    }
}
