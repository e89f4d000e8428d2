/*
 * Records a weighted link from ParentName to ComponentName; the Hierarchy, Parent and Component
 * references stay null until something assigns them.
 */
namespace Pelbedex.TM1.API
{
    public class Edge
    {
        public string ParentName { get; set; }

        public string ComponentName { get; set; }

        public double Weight { get; set; }

        #region Async loaded

        public Hierarchy Hierarchy { get; set; }

        public Element Parent { get; set; }

        public Element Component { get; set; }

        #endregion
    }
}
