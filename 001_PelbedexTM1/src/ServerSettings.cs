/*
 * The local Arc server's settings.yml in the app data folder: its admin hosts, connections and
 * timeouts. Open gives a usable object when the file is missing or unreadable. The whole file is
 * kept as read, so Save writes back the keys this class does not model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using YamlDotNet.Serialization;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1
{
    public class ServerSettings
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public string[] AdminHosts { get; set; }
        public Connection[] Connections { get; set; }
        /// <summary>
        /// Minutes of inactivity before an Arc session ends.
        /// </summary>
        public int SessionTimeout { get; set; }
        /// <summary>
        /// Seconds a reachability check waits; 0 leaves the caller's default.
        /// </summary>
        public int TimeoutSeconds { get; set; }

        // Every key of the file as read, the modelled ones included.
        private Dictionary<object, object> _document = new Dictionary<object, object>();

        public static ServerSettings Open(string path)
        {
            var settings = new ServerSettings();
            if (!File.Exists(path))
            {
                return settings;
            }

            try
            {
                var yaml = File.ReadAllText(path);
                settings = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<ServerSettings>(yaml) ?? settings;
                settings._document = new DeserializerBuilder().Build().Deserialize<Dictionary<object, object>>(yaml) ?? settings._document;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not read server settings file {0}", path);
            }
            return settings;
        }

        // Failures reach the caller, which reports them.
        public void Save(string path)
        {
            _document["AdminHosts"] = AdminHosts;
            _document["Connections"] = Connections;
            _document["SessionTimeout"] = SessionTimeout;
            _document["TimeoutSeconds"] = TimeoutSeconds;

            var serializer = new SerializerBuilder().ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build();
            File.WriteAllText(path, serializer.Serialize(_document));
        }
    }
}
