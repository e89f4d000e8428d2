/*
 * Name and string value pair passed when a process is executed.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class ExecuteProcessParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
