/*
 * Data holder for one server connection and its Pulse environment, instance and tracking flag,
 * filled by PulseService from service settings.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;


namespace Pelbedex.TM1.Pulse
{
    public class Connection
    {
        public string Name { get; set; }
        public string URL { get; set; }
        public string PulseEnvironment { get; set; }
        public string PulseInstance { get; set; }
        public bool PulseTracking { get; set; }
    }
}
