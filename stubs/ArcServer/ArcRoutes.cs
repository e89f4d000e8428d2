/*
 * Stand-in for the Arc and TM1 servers: Arc's own routes. The settings and Pulse's server groups
 * come from the model; the instance list holds the model's instances whose connection URL or admin
 * host the posted settings still list. _api/mdx splits MDX into its WITH, SELECT, FROM and WHERE
 * parts. _api/ai stands in for Arc's AI assistant, an AI service: it answers plainly from the
 * prompt it was sent. The MCP routes offer the model's MCP servers, whose one tool lists an
 * instance's cubes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public static class ArcRoutes
    {
        public const string ArcCookie = "arc_session";
        private const string ListCubesTool = "list_cubes";

        public static StubResponse Handle(StubServer server, StubRequest request)
        {
            var model = server.Model;
            switch (request.Method + " " + request.Path.TrimEnd('/'))
            {
                case "GET _api/settings":
                    return StubResponse.Json(model.Settings);
                case "POST _api/instances":
                    return Instances(server, request.Json);
                case "GET _pulse/api/setting":
                    return StubResponse.Json(model.PulseSettings);
                case "GET clientlog/state":
                    return StubResponse.Json(new JObject { ["State"] = "Running" });
                case "POST _api/mdx":
                    return StubResponse.Json(MdxParts((string)request.Json["mdx"]));
                case "POST _api/ai":
                    if (string.IsNullOrEmpty(request.Header("Authorization"))) throw new StubException(401, "No session");
                    var ai = request.Json;
                    return StubResponse.Plain("Assistant stand-in received: " + (string)ai["messages"]["userprompt"] + " (max_tokens " + ai["max_tokens"] + ", temperature " + ai["temperature"] + ")");
            }
            if (request.Path.StartsWith("_api/mcp/external/"))
            {
                return Mcp(server, request, request.Path.Substring(18));
            }
            throw new StubException(404, "No Arc route " + request.Method + " " + request.Path);
        }

        private static StubResponse Instances(StubServer server, JObject settings)
        {
            var urls = new[] { settings["Connections"], settings["PulseConnections"] }
                .Where(x => x != null && x.Type == JTokenType.Array)
                .SelectMany(x => x.Select(c => ((string)c["URL"])?.TrimEnd('/')))
                .ToList();
            var adminHosts = (settings["AdminHosts2"] as JArray ?? new JArray()).Select(x => ((string)x).TrimEnd('/')).ToList();

            var instances = new JArray(server.Model.Instances
                .Where(x => urls.Contains(x.ConnectionURL?.TrimEnd('/')) || adminHosts.Contains(x.AdminHost?.TrimEnd('/')))
                .Select(x => new JObject { ["Name"] = x.Name, ["ID"] = x.ID, ["HostID"] = x.HostID }));

            var wrapped = new Version((string)server.Model.Settings["Version"]) >= new Version("2.4");
            var response = StubResponse.Json(wrapped ? new JObject { ["Instances"] = instances, ["Errors"] = new JArray() } : (JToken)instances);
            response.SetCookies.Add(ArcCookie + "=" + server.NewId("arc") + "; Path=/");
            return response;
        }

        /// <summary>
        /// Splits the statement at its top-level keywords; the parts keep their own text.
        /// </summary>
        private static JObject MdxParts(string mdx)
        {
            var parts = TopLevel(mdx, @"\b(WITH|SELECT|FROM|WHERE)\b");
            Func<string, string> part = name => parts.Where(x => x.Key == name).Select(x => x.Value).FirstOrDefault();

            var with = new JArray(TopLevel(part("WITH") ?? "", @"\b(MEMBER|SET)\b").Select(x =>
            {
                var asAt = Regex.Match(x.Value, @"\bAS\b", RegexOptions.IgnoreCase);
                return new JObject { ["clause"] = x.Key + " " + x.Value, ["name"] = x.Value.Substring(0, asAt.Index).Trim(), ["expression"] = x.Value.Substring(asAt.Index + 2).Trim() };
            }));

            var select = part("SELECT") ?? "";
            var axes = new JArray(Split(select, ',').Select(axis =>
            {
                var on = Regex.Match(axis, @"\bON\s+(\S+)\s*$", RegexOptions.IgnoreCase);
                var set = axis.Substring(0, on.Success ? on.Index : axis.Length).Trim();
                var nonEmpty = Regex.IsMatch(set, @"^NON\s+EMPTY\b", RegexOptions.IgnoreCase);
                if (nonEmpty) set = Regex.Replace(set, @"^NON\s+EMPTY\s*", "", RegexOptions.IgnoreCase);
                var sets = Split(set, '*');
                return new JObject
                {
                    ["clause"] = axis.Trim(),
                    ["axisName"] = on.Success ? on.Groups[1].Value : "",
                    ["isNonEmpty"] = nonEmpty,
                    ["isCrossJoin"] = sets.Count > 1,
                    ["sets"] = new JArray(sets.Select(x => new JObject { ["clause"] = x.Trim() }))
                };
            }));

            var where = new JArray(Split((part("WHERE") ?? "").Trim().TrimStart('(').TrimEnd(')'), ',').Where(x => x.Trim().Length > 0).Select(x =>
            {
                var names = Regex.Matches(x, @"\[((?:[^\]]|\]\])*)\]").Cast<Match>().Select(m => m.Groups[1].Value.Replace("]]", "]")).ToList();
                return new JObject
                {
                    ["clause"] = x.Trim(),
                    ["dimension"] = names.FirstOrDefault(),
                    ["hierarchy"] = names.Count > 2 ? names[1] : names.FirstOrDefault(),
                    ["element"] = names.LastOrDefault()
                };
            }));

            return new JObject
            {
                ["with"] = with,
                ["select"] = new JObject { ["clause"] = select.Trim(), ["axes"] = axes },
                ["from"] = (part("FROM") ?? "").Trim().Trim('[', ']'),
                ["where"] = where
            };
        }

        // The text after each keyword found outside brackets, braces and parentheses.
        private static List<KeyValuePair<string, string>> TopLevel(string text, string keywords)
        {
            var found = Regex.Matches(text, keywords, RegexOptions.IgnoreCase).Cast<Match>().Where(m => Depth(text, m.Index) == 0).ToList();
            return found.Select((m, i) => new KeyValuePair<string, string>(m.Value.ToUpperInvariant(),
                text.Substring(m.Index + m.Length, (i + 1 < found.Count ? found[i + 1].Index : text.Length) - m.Index - m.Length).Trim())).ToList();
        }

        private static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == separator && Depth(text, i) == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static int Depth(string text, int end)
        {
            var depth = 0;
            var inName = false;
            for (var i = 0; i < end; i++)
            {
                var c = text[i];
                if (inName) { if (c == ']') inName = false; }
                else if (c == '[') inName = true;
                else if (c == '{' || c == '(') depth++;
                else if (c == '}' || c == ')') depth--;
            }
            return depth;
        }

        /// <summary>
        /// Sessions are the bearer tokens clients make up; each remembers its connected servers.
        /// </summary>
        private static StubResponse Mcp(StubServer server, StubRequest request, string action)
        {
            var authorization = request.Header("Authorization") ?? "";
            if (!authorization.StartsWith("Bearer ")) throw new StubException(401, "An Arc session token is required");
            HashSet<string> connected;
            if (!server.McpSessions.TryGetValue(authorization.Substring(7), out connected))
            {
                connected = new HashSet<string>();
                server.McpSessions[authorization.Substring(7)] = connected;
            }

            var body = request.Method == "POST" ? request.Json : new JObject();
            var mcpServer = server.Model.McpServers.FirstOrDefault(x => (string)x["Name"] == (string)body["server"]);
            switch (request.Method + " " + action)
            {
                case "GET tools":
                    return StubResponse.Json(new JObject
                    {
                        ["disabled"] = server.Model.Settings["EnableArcAssistant"]?.Type == JTokenType.Boolean && !(bool)server.Model.Settings["EnableArcAssistant"],
                        ["servers"] = new JArray(server.Model.McpServers.Select(x => new JObject
                        {
                            ["name"] = x["Name"], ["displayName"] = x["DisplayName"], ["healthy"] = true, ["enabled"] = true,
                            ["auth"] = "apiKey", ["userConfigurable"] = true, ["scope"] = "user",
                            ["toolCount"] = connected.Contains((string)x["Name"]) ? 1 : 0, ["lastError"] = null
                        })),
                        ["tools"] = new JArray(connected.Select(x => new JObject
                        {
                            ["name"] = "mcp_" + x + "_" + ListCubesTool,
                            ["description"] = "Lists the cubes of a TM1 instance",
                            ["inputSchema"] = new JObject { ["type"] = "object", ["properties"] = new JObject { ["instance"] = new JObject { ["type"] = "string" } } },
                            ["annotations"] = new JObject { ["readOnlyHint"] = true }
                        }))
                    });
                case "POST connect":
                    if (mcpServer == null) throw new StubException(404, "No MCP server '" + body["server"] + "'");
                    if ((string)mcpServer["ApiKey"] != (string)body["apiKey"]) throw new StubException(403, "The API key for '" + body["server"] + "' is not valid");
                    connected.Add((string)mcpServer["Name"]);
                    return StubResponse.Json(new JObject { ["connected"] = true });
                case "POST disconnect":
                    connected.Remove((string)body["server"]);
                    return StubResponse.Json(new JObject { ["connected"] = false });
                case "POST call":
                    var tool = (string)body["tool"];
                    var owner = connected.FirstOrDefault(x => tool == "mcp_" + x + "_" + ListCubesTool);
                    if (owner == null) throw new StubException(404, "No connected tool '" + tool + "'");
                    var instance = server.Model.Instance((string)body["arguments"]?["instance"]);
                    var text = instance == null ? "No instance '" + body["arguments"]?["instance"] + "'" : string.Join(", ", instance.Cubes.Select(x => x.Name));
                    return StubResponse.Json(new JObject
                    {
                        ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }),
                        ["isError"] = instance == null
                    });
            }
            throw new StubException(404, "No MCP route " + request.Method + " " + action);
        }
    }
}
