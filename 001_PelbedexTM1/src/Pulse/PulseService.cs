/*
 * Builds a Connection from a Pulse service's settings by parsing the connection URL. If the URL
 * does not parse as absolute, the connection points to https on localhost at the service's REST
 * API port. Otherwise the URL is rebuilt from scheme, host and port, and the path is added only
 * for hosts containing ".saas.". Every returned Connection has tracking on and takes its names
 * from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;


namespace Pelbedex.TM1.Pulse
{
    public class PulseService
    {
        public static Connection GetConnectionFromPulseServiceSettings(PulseServiceSettings pulseServiceSettings)
        {
            var parsedConnectionURL = ParseURL(pulseServiceSettings.ConnectionURL);

            // ParseURL returns null for a missing or malformed URL.
            if (parsedConnectionURL == null)
            {
                var localhostURL = "https://localhost:" + pulseServiceSettings.RESTAPIPort;

                return new Connection
                {
                    Name = pulseServiceSettings.TM1ServerName,
                    URL = localhostURL,
                    PulseEnvironment = pulseServiceSettings.ServerName,
                    PulseInstance = pulseServiceSettings.ServiceName,
                    PulseTracking = true
                };
            }
            else
            {
                var path = "";

                // modify path if Arc is connecting to SaaS
                if (IsSAAS(parsedConnectionURL.Host))
                {
                    // Splitting on '/' into at most six pieces and joining them with '/' again
                    // gives back the Pathname text.
                    var pathArray = parsedConnectionURL.Pathname.Split(new char[] { '/' }, 6);
                    path = String.Join("/", pathArray);
                }

                var url =
                    String.Format("{0}://{1}:{2}{3}", parsedConnectionURL.Protocol, parsedConnectionURL.Host, parsedConnectionURL.Port, path);

                return new Connection
                {
                    Name = pulseServiceSettings.TM1ServerName,
                    URL = url,
                    PulseEnvironment = pulseServiceSettings.ServerName,
                    PulseInstance = pulseServiceSettings.ServiceName,
                    PulseTracking = true
                };
            }
        }

        public static bool IsSAAS(string host)
        {
            // A case-sensitive substring test; host must not be null.
            return host.Contains(".saas.");
        }

        public static ParsedURL ParseURL(string url)
        {
            Uri parsedURI;
            // Null, empty or relative URLs make TryCreate fail, and the caller then falls back to
            // localhost.
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsedURI)) return null;
            var parsedQueryString = System.Web.HttpUtility.ParseQueryString(parsedURI.Query);

            // go through the parsed queryString, and recreate object
            Dictionary<string, string> queryObject = new Dictionary<string, string>();
            // ParseQueryString already merges a repeated key into one comma-joined value, so each
            // key is stored once.
            foreach (string key in parsedQueryString)
            {
                queryObject[key] = parsedQueryString[key];
            }

            return new ParsedURL 
            { 
                Protocol = parsedURI.Scheme,
                Host = parsedURI.Host,
                Hostname = parsedURI.Host,
                Port = parsedURI.Port.ToString(),
                Pathname = parsedURI.AbsolutePath,
                Search = parsedURI.Query,
                SearchObject = queryObject,
                Hash = parsedURI.Fragment
            };
        }
    }
}
