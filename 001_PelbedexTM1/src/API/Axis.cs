/*
 * One axis of a cellset, or the answer to a set expression: its hierarchies and tuples.
 */
namespace Pelbedex.TM1.API
{
    public class Axis
    {
        public int Ordinal { get; set; }

        public int Cardinality { get; set; }

        public Hierarchy[] Hierarchies { get; set; }

        public Tuple[] Tuples { get; set; }
    }
}
