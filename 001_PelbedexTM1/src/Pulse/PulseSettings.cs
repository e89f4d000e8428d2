/*
 * Pairs a server name with the settings of each of its Pulse services.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Pelbedex.TM1.Pulse
{
    public class PulseSettings
    {
        public string ServerName { get; set; }
        public PulseServiceSettings[] Services { get; set; }
    }
}
