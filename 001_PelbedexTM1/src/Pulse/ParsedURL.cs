/*
 * Holds the pieces of an absolute URL as ParseURL produces them: scheme, host, port as text, path,
 * raw query with its key/value map, and fragment.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Pelbedex.TM1.Pulse
{
    public class ParsedURL
    {
        public string Protocol { get; set; }
        public string Host { get; set; }
        public string Hostname { get; set; }
        public string Port { get; set; }
        public string Pathname { get; set; }
        public string Search { get; set; }
        public Dictionary<string, string> SearchObject { get; set; }
        public string Hash { get; set; }
    }
}
