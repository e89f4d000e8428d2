/*
 * A query result with its cube, axes and cells, as the expanded ExecuteMDX answer holds it.
 */
namespace Pelbedex.TM1.API
{
    public class Cellset
    {
        public string ID { get; set; }

        public Cube Cube { get; set; }

        public Axis[] Axes { get; set; }

        public Cell[] Cells { get; set; }
    }
}
