/*
 * Pairs a process name with its list of parameters.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class TIProcess
    {
        public string Name { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
}
