/*
 * Connection record for serialisation; PulseEnvironment is left out of the JSON when it is null.
 * Two connections are equal when their URL and Name are.
 */
using System;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class Connection : IEquatable<Connection>
    {

        public string URL { get; set; }
        public string Name { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PulseEnvironment { get; set; }

        public bool Equals(Connection other)
        {
            if (other == null) return false;

            return this.URL == other.URL && this.Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Connection);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (17 * 12 + (this.URL == null ? 0 : URL.GetHashCode())) * 12 +
                      (this.Name == null ? 0 : Name.GetHashCode());
            }
        }
    }
}
