/*
 * Result of an executed MDX query: its ID and the returned cells as an array.
 */
namespace Pelbedex.TM1.API
{
    public class MDXResult
    {
        public string ID { get; set; }
        public Cell[] Cells { get; set; }
    }
}
