/*
 * User preference data: string-keyed flags for hidden connections and admin hosts, a server group
 * name, and saved Pulse connections whose fields mirror Pulse.Connection.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.UI
{
    public class PulseConnection
    {
        public string Name { get; set; }
        public string URL { get; set; }
        public string PulseEnvironment { get; set; }
        public string PulseInstance { get; set; }
        public bool PulseTracking { get; set; }
    }
    
    public class ArcUserPreferences
    {
        public Dictionary<string, bool> HiddenConnections { get; set; }
        public Dictionary<string, bool> HiddenAdminHosts { get; set; }
        public string ServerGroupName { get; set; }
        public List<PulseConnection> PulseConnections { get; set; }
    }
}
