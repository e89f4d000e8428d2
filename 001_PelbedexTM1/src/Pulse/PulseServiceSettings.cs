/*
 * Settings for one Pulse service: connection URL, server, service and TM1 names, and REST API
 * port. PulseService reads them to build a Connection.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;


namespace Pelbedex.TM1.Pulse
{
    public class PulseServiceSettings
    {
        public string ConnectionURL { get; set; }
        public string ServerName { get; set; }
        public string ServiceName { get; set; }
        public int RESTAPIPort { get; set; }
        public string TM1ServerName { get; set; }

        public PulseServiceSettings()
        { }
    }
}
