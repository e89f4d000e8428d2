/*
 * Turns a Pulse monitoring service entry into a connection record holding the server name, a base
 * URL, and the Pulse environment and instance. The connection URL is parsed into its parts. When
 * parsing yields nothing, the URL falls back to HTTPS on localhost at the service's REST API port.
 * Otherwise it is rebuilt from scheme, host and port, and keeps the path only for hosts that look
 * like SaaS. Every record produced has tracking switched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Svg;
using System.Drawing.Imaging;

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

    public class PulseService
    {
        public static Connection GetConnectionFromPulseServiceSettings(PulseServiceSettings pulseServiceSettings)
        {

            var parsed = ParseURL(pulseServiceSettings.ConnectionURL);

            if (parsed == null)
            {
                var url = "https://localhost:" + pulseServiceSettings.RESTAPIPort;

                return new Connection()
                {
                    Name = pulseServiceSettings.TM1ServerName,
                    URL = url,
                    PulseEnvironment = pulseServiceSettings.ServerName,
                    PulseInstance = pulseServiceSettings.ServiceName,
                    PulseTracking = true
                };
            }

            var prefix = "";

            if (IsSAAS(parsed.Host))
            {
                // The path is cut at '/' into at most six pieces, and joining them back with '/'
                // restores it exactly, so a SaaS URL keeps its whole path, such as "/a/b/c".
                var pathnames = parsed.Pathname.Split(new char[] { '/' }, 6);

                prefix = String.Join("/", pathnames);
            }

            var url2 = parsed.Protocol + "://" + parsed.Host + ":" + parsed.Port + prefix;


            return new Connection()
            {
                Name = pulseServiceSettings.TM1ServerName,
                URL = url2,
                PulseEnvironment = pulseServiceSettings.ServerName,
                PulseInstance = pulseServiceSettings.ServiceName,
                PulseTracking = true
            };
        }

        public static Boolean IsSAAS(string host)
        {
            // A plain substring test on the host, so any host containing ".saas." anywhere counts.
            return host.Contains(".saas.");
        }

        public static ParsedURL ParseURL(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
            var parseQueryString = HttpUtility.ParseQueryString(uri.Query);

            var searchObject = new Dictionary<string, string>();

            // Each query key maps to its value; a key repeated in the query gets the comma-joined
            // values that NameValueCollection returns.
            foreach (var q in parseQueryString)
            {
                searchObject[q.ToString()] = parseQueryString[q.ToString()];
            }

            return new ParsedURL()
            {
                Protocol = uri.Scheme,
                Host = uri.Host,
                Hostname = uri.Host,
                Port = uri.Port.ToString(),
                Pathname = uri.AbsolutePath,
                Search = uri.Query,
                SearchObject = searchObject,
                Hash = uri.Fragment
            };
        }
    }

    public class PulseServiceSettings
    {
        public string ConnectionURL { get; set; }
        public string ServerName { get; set; }
        public string ServiceName { get; set; }
        public int RESTAPIPort { get; set; }

        public string TM1ServerName { get; set; }
    }

    public class PulseSettings
    {
        public string ServerName { get; set; }
        public PulseServiceSettings[] Services { get; set; }
    }
}
