/*
 * Links a dimension to its hierarchies and to its default hierarchy.
 */
namespace Pelbedex.TM1.API
{
    public class Dimension: NameResult
    {
        public Hierarchy[] Hierarchies { get; set; }

        public Hierarchy DefaultHierarchy { get; set;}
    }
}
