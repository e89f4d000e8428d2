/*
 * Describes process parameters and the name/value pairs sent when a process runs; NameType joins
 * name and type, so Region with String gives "Region (String)".
 */
using System;

namespace Pelbedex.TM1.API
{
    public class Parameter
    {
        public string Name { get; set; }
        public string Prompt { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }

        public string NameType { get { return Name + " (" + Type + ")"; } }
    }

    public class ExecuteProcessParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
