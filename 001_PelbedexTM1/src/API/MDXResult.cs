/*
 * Query result ID with its flat cell array, filled by the compact converter.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class MDXResult
    {
        public string ID { get; set; }
        public Cell[] Cells { get; set; }
    }

}
