/*
 * The settings Arc returns for the client, and the body posted back to it to list the instances.
 * AdminHosts arrives as strings or objects; Instances.Load flattens it into AdminHosts2.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class ArcSettings
    {
        public string Version { get; set; }

        public bool DetailedSliceContextInfo { get; set; }

        public List<object> AdminHosts { get; set; }

        public List<string> AdminHosts2 { get; set; }

        public List<Connection> Connections { get; set; }

        public List<Connection> PulseConnections { get; set; }

        public bool UsePulseInstances { get; set; }

        public string PulseURL { get; set; }

        public string ServerGroupName { get; set; }

        public bool SingleRequestApplicationUpdate { get; set; }

        public bool? EnableArcAssistant { get; set; }

        public SlicePulseLogging SlicePulseLogging { get; set; }
    }

    public class SlicePulseLogging
    {
        public bool? Enabled { get; set; }

        public string PulseURL { get; set; }

        public string UpdateStamp { get; set; }

        public int SheetCellSeekMaxRow { get; set; }

        public int SheetCellSeekMaxCol { get; set; }

        public bool? EnableSimpleTM1SheetCheck { get; set; }

        public bool? RecalculateFirstSheet { get; set; }

        public bool? SendLogs { get; set; }

        public bool? LogIncludeMdx { get; set; }
    }
}
