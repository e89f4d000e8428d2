/*
 * Stand-in for the Arc and TM1 servers: Arc's own routes. The settings come from the model; the
 * instance list holds the model's instances whose connection URL or admin host the posted
 * settings still list.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public static class ArcRoutes
    {
        public const string ArcCookie = "arc_session";

        public static StubResponse Handle(StubServer server, StubRequest request)
        {
            var model = server.Model;
            switch (request.Method + " " + request.Path.TrimEnd('/'))
            {
                case "GET _api/settings":
                    return StubResponse.Json(model.Settings);
                case "POST _api/instances":
                    return Instances(server, request.Json);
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
    }
}
