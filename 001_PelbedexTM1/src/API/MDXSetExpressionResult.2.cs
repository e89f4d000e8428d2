/*
 * Result of evaluating an MDX set: its ordinal, cardinality and the tuples it contains.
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
