/*
 * Talks to arc's MCP endpoints for a session and recovers that session from the embedded page.
 * ArcMcpSession.Parse reads the JSON returned by LocalStorageScript and accepts it only when its
 * origin matches the arc URL and it carries a token. The token then goes to an ArcMcpClient, which
 * sends it as a bearer header on every request. The client fetches the catalogue of servers and
 * tools, connects servers using API keys the session holds, and calls tools; FindServerForTool
 * maps a tool name back to its server by prefix. All transport and HTTP failures surface as
 * ArcMcpException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

// A client for arc's external MCP endpoints:
//
//   GET  _api/mcp/external/tools       -> { disabled, servers: [...], tools: [ { name, description, inputSchema, annotations }, ...] }
//   POST _api/mcp/external/connect      { server, apiKey }
//   POST _api/mcp/external/disconnect   { server }
//   POST _api/mcp/external/call         { tool, arguments }
//
// The session token is sent as "Authorization: Bearer <token>".
namespace Pelbedex.TM1.API
{
    // One provider as arc reports it.
    public class ArcMcpServerStatus
    {
        // Connect/disconnect identity; the tool prefix is derived from it.
        public string Name { get; set; }

        public string DisplayName { get; set; }
        public bool Healthy { get; set; }
        public bool Enabled { get; set; }
        public string Auth { get; set; }
        public bool UserConfigurable { get; set; }
        public string Scope { get; set; }

        /// <summary>
        /// Taken as arc reports it; nothing here checks it against the Tools list.
        /// </summary>
        public int ToolCount { get; set; }

        public string LastError { get; set; }

        [JsonIgnore]
        public string Label
        {
            // An empty or null display name falls back to Name.
            get { return String.IsNullOrEmpty(DisplayName) ? Name : DisplayName; }
        }
    }

    // A callable tool. Names carry the "mcp_<server>_" prefix of the server providing them.
    public class ArcMcpTool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Kept as raw JSON; null when arc sends no object under that key.
        /// </summary>
        public JObject InputSchema { get; set; }
        public JObject Annotations { get; set; }
    }

    // What arc reports as the session's provider catalogue. Disabled is set when arc reports AI as
    // disabled.
    public class ArcMcpCatalog
    {
        public List<ArcMcpServerStatus> Servers { get; private set; }
        public List<ArcMcpTool> Tools { get; private set; }
        /// <summary>
        /// True only when the reply's "disabled" field is JSON true; a missing or null field reads
        /// as false.
        /// </summary>
        public bool Disabled { get; set; }

        public ArcMcpCatalog()
        {
            Servers = new List<ArcMcpServerStatus>();
            Tools = new List<ArcMcpTool>();
        }

        // The server owning a tool, by the "mcp_<server>_" prefix, taking the longest matching
        // server name.
        public ArcMcpServerStatus FindServerForTool(string toolName)
        {
            if (String.IsNullOrEmpty(toolName)) return null;

            // Example: with servers "sales" and "sales_eu", the tool "mcp_sales_eu_query" starts
            // with both "mcp_sales_" and "mcp_sales_eu_", so ordering by name length picks
            // "sales_eu". The comparison is ordinal, so case must match. Servers without a name
            // are skipped, and no match returns null.
            return Servers
                .Where(s => !String.IsNullOrEmpty(s.Name) && toolName.StartsWith(ArcMcpClient.ToolPrefix(s.Name), StringComparison.Ordinal))
                .OrderByDescending(s => s.Name.Length)
                .FirstOrDefault();
        }
    }

    // A failure talking to arc's MCP endpoints.
    public class ArcMcpException : Exception
    {
        public ArcMcpException(string message) : base(message) { }
        public ArcMcpException(string message, Exception inner) : base(message, inner) { }
    }

    // The remembered arc session: its token, plus the API keys of connected providers by server name.
    public class ArcMcpSession
    {
        // Reads the page origin, the session token and every "mcp.apikey." entry from the page's
        // localStorage.
        public const string LocalStorageScript =
            "(function () { " +
            "var keys = {}; " +
            "for (var i = 0; i < localStorage.length; i++) {  " +
            "var name = localStorage.key(i);  " +
            "if (name && name.indexOf('mcp.apikey.') === 0) { keys[name.substring(11)] = localStorage.getItem(name); } } " +
            "return JSON.stringify({ origin: location.origin, token: localStorage.getItem('arc_mcp_session') || '', keys: keys });" +
            "})()";

        /// <summary>
        /// Sent as the bearer token; Parse never yields a session whose token is empty.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Keyed by server name: the script strips the 11-character "mcp.apikey." prefix, so
        /// "mcp.apikey.sales" is stored under "sales".
        /// </summary>
        public Dictionary<string, string> ApiKeys { get; private set; }

        public ArcMcpSession()
        {
            ApiKeys = new Dictionary<string, string>();
        }

        public string GetApiKey(string serverName)
        {
            string key;
            // Returns an empty string rather than null when the name is empty, unknown or maps to
            // null, so the result can go straight to ConnectAsync.
            return !String.IsNullOrEmpty(serverName) && ApiKeys.TryGetValue(serverName, out key) && key != null ? key : "";
        }

        // The result of LocalStorageScript. Malformed input, a missing token and a session from a
        // different origin than the arc URL all yield null.
        public static ArcMcpSession Parse(string json, string arcUrl)
        {
            if (String.IsNullOrWhiteSpace(json) || String.IsNullOrEmpty(arcUrl)) return null;

            try
            {
                var doc = JObject.Parse(json);

                // A same-origin check against an UNKNOWN arc would match ANY origin - refuse instead.
                Uri arc;
                if (!Uri.TryCreate(arcUrl, UriKind.Absolute, out arc)) return null;

                if (!String.Equals(((doc.Value<string>("origin") ?? "")).TrimEnd('/'), arc.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return null;

                var session = new ArcMcpSession { Token = doc.Value<string>("token") ?? "" };
                if (session.Token.Length == 0) return null;

                var keys = doc["keys"] as JObject;
                if (keys != null)
                {
                    foreach (var key in keys.Properties())
                    {
                        // Non-string values and values that are blank after trimming are dropped
                        // rather than stored as empty strings.
                        var value = key.Value.Type == JTokenType.String ? ((string)key.Value).Trim() : "";
                        if (value.Length > 0) session.ApiKeys[key.Name] = value;
                    }
                }

                return session;
            }
            catch (JsonException)
            {
                // JObject.Parse failures end here as null, including input that is not a JSON
                // object.
                return null;
            }
        }
    }

    public class ArcMcpClient : IArcMcpClient
    {
        /// <summary>
        /// Listing and disconnecting allow 10 seconds; connecting and tool calls allow 75 seconds.
        /// </summary>
        public const int CatalogTimeoutMilliseconds = 10000;

        public const int ConnectTimeoutMilliseconds = 75000;

        public const int CallTimeoutMilliseconds = 75000;

        private readonly string _arcUrl;
        private readonly string _sessionToken;

        public ArcMcpClient(string arcUrl, string sessionToken)
        {
            // The session token may be empty, in which case requests go out without an
            // Authorization header.
            if (String.IsNullOrEmpty(arcUrl)) throw new ArgumentException("Arc URL is required to reach the MCP endpoints.", "arcUrl");

            _arcUrl = arcUrl;
            _sessionToken = sessionToken;
        }

        // The prefix of every tool a server provides.
        public static string ToolPrefix(string serverName)
        {
            return "mcp_" + serverName + "_";
        }

        // 32 bytes from the CSPRNG as 64 hex characters.
        public static string NewSessionToken()
        {
            var bytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            var token = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // Format "x2" keeps leading zeros, so byte 0x0A becomes "0a" and the result is
                // always exactly 64 characters.
                token.Append(b.ToString("x2"));
            }

            return token.ToString();
        }

        public async Task<ArcMcpCatalog> GetCatalogAsync()
        {
            var request = NewRequest("_api/mcp/external/tools", Method.GET);

            // ExecuteAsync already throws ArcMcpException for transport failures, timeouts and
            // non-success statuses; only JSON errors are wrapped here.
            var content = await ExecuteAsync(request, CatalogTimeoutMilliseconds, "list the MCP tools").ConfigureAwait(false);

            try
            {
                return ParseCatalog(content);
            }
            catch (JsonException ex)
            {
                throw new ArcMcpException("arc returned an unreadable MCP tool catalog: " + ex.Message, ex);
            }
        }

        // Connects the session to a server, with its API key if any.
        public Task ConnectAsync(string server, string apiKey)
        {
            var request = NewRequest("_api/mcp/external/connect", Method.POST);
            // A missing key is sent as an empty string rather than left out.
            AddJsonBody(request, new JObject { { "server", server }, { "apiKey", apiKey ?? "" } });

            return ExecuteAsync(request, ConnectTimeoutMilliseconds, "connect to the MCP server '" + server + "'");
        }

        // Disconnects the session from a server.
        public Task DisconnectAsync(string server)
        {
            var request = NewRequest("_api/mcp/external/disconnect", Method.POST);
            AddJsonBody(request, new JObject { { "server", server } });

            return ExecuteAsync(request, CatalogTimeoutMilliseconds, "disconnect from the MCP server '" + server + "'");
        }

        // Returns the raw MCP tool-call response body.
        public Task<string> CallToolAsync(string tool, JObject arguments)
        {
            var request = NewRequest("_api/mcp/external/call", Method.POST);
            // Null arguments become an empty object, so the body always has an arguments field.
            AddJsonBody(request, new JObject { { "tool", tool }, { "arguments", arguments ?? new JObject() } });

            return ExecuteAsync(request, CallTimeoutMilliseconds, "call " + tool);
        }

        public static ArcMcpCatalog ParseCatalog(string json)
        {
            var catalog = new ArcMcpCatalog();
            // Blank input yields an empty, enabled catalogue rather than an error; other malformed
            // JSON throws JsonException to the caller.
            if (String.IsNullOrWhiteSpace(json)) return catalog;

            var doc = JObject.Parse(json);
            catalog.Disabled = doc.Value<bool?>("disabled") == true;

            if (doc["servers"] is JArray servers)
            {
                foreach (var server in servers.OfType<JObject>())
                {
                    // Non-object entries are skipped; each object maps onto ArcMcpServerStatus by
                    // property name, case-insensitively.
                    catalog.Servers.Add(server.ToObject<ArcMcpServerStatus>());
                }
            }

            if (doc["tools"] is JArray tools)
            {
                foreach (var tool in tools.OfType<JObject>())
                {
                    var name = tool.Value<string>("name");
                    // Tools with no name are dropped; their other fields may be null.
                    if (String.IsNullOrEmpty(name)) continue;

                    catalog.Tools.Add(new ArcMcpTool
                    {
                        Name = name,
                        Description = tool.Value<string>("description"),
                        InputSchema = tool["inputSchema"] as JObject,
                        Annotations = tool["annotations"] as JObject
                    });
                }
            }

            return catalog;
        }

        private RestRequest NewRequest(string resource, Method method)
        {
            var request = new RestRequest(resource, method);
            request.AddHeader("Accept", "application/json");
            if (!String.IsNullOrEmpty(_sessionToken)) request.AddHeader("Authorization", "Bearer " + _sessionToken);

            return request;
        }

        private static void AddJsonBody(RestRequest request, JObject body)
        {
            // RestSharp takes the parameter name as the body's content type; the JSON is written
            // without indentation.
            request.AddParameter("application/json", body.ToString(Formatting.None), ParameterType.RequestBody);
        }

        private async Task<string> ExecuteAsync(RestRequest request, int timeoutMilliseconds, string action)
        {
            // A new client per request carries that request's own timeout.
            var restClient = new RestClient(_arcUrl) { Timeout = timeoutMilliseconds };

            // ConfigureAwait(false) keeps the rest of this method, and GetCatalogAsync's parsing,
            // off the caller's synchronization context.
            var response = await restClient.ExecuteAsync(request).ConfigureAwait(false);

            // Checked first so a timeout gets its own message; other incomplete states, such as
            // connection errors, fall through to the next check.
            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                throw new ArcMcpException("arc did not answer in time when trying to " + action + " (" + _arcUrl + ").");
            }

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                var reason = response.ErrorException != null ? response.ErrorException.Message : response.ErrorMessage;
                throw new ArcMcpException("Could not reach arc to " + action + " (" + _arcUrl + "): " + reason, response.ErrorException);
            }

            if (!response.IsSuccessful)
            {
                var body = (response.Content ?? "").Trim();
                // Example: a 403 with body "denied" while listing tools reads "arc could not list
                // the MCP tools: HTTP 403 Forbidden - denied".
                throw new ArcMcpException("arc could not " + action + ": HTTP " + ((int)response.StatusCode).ToString() + " " + response.StatusDescription + (body.Length > 0 ? " - " + body : ""));
            }

            return response.Content;
        }
    }
}
