/*
 * Tests the client's Arc integration against an in-process Arc stub. The tests cover loading TM1
 * instances from Arc settings and user preferences, keeping instances across loads, and taking
 * settings from Arc. They also cover MDX parsing, the assistant and MCP endpoints, the icon cache,
 * and the page-script protocol, which runs under Node. xUnit constructs the class anew for each
 * test and calls Dispose afterwards, so each test gets a fresh stub and its changes to
 * _stub.Server.Model stay within that test. Instances is used through static members such as
 * Current, IsLoggedIn and FromUrl, so what one Load leaves there is what the later calls in the
 * same test see.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.API;
using Pelbedex.TM1.fa;
using Pelbedex.TM1.UI;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class ArcServiceTests : IDisposable
    {
        private readonly ArcStub _stub = new ArcStub();

        public void Dispose()
        {
            // Shuts down this test's stub; xUnit calls this after every test.
            _stub.Dispose();
        }

        /// <summary>
        /// Every load goes to the stub's URL with the stub's settings; tests that changed the model
        /// or the preferences pass fullRefresh true.
        /// </summary>
        private Instances Load(ArcUserPreferences preferences, bool fullRefresh = false)
        {
            return Instances.Load(_stub.Server.Url, _stub.Settings, null, preferences, fullRefresh);
        }

        /// <summary>
        /// Always hides the given connection URL. The admin host admin1:5895 is hidden only when
        /// adminHost is true, so a false entry checks that a host listed as not hidden still
        /// contributes its instances.
        /// </summary>
        private static ArcUserPreferences Hide(bool adminHost, string connection)
        {
            return new ArcUserPreferences
            {
                HiddenAdminHosts = new Dictionary<string, bool> { ["http://admin1:5895"] = adminHost },
                HiddenConnections = new Dictionary<string, bool> { [connection] = true }
            };
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port; stopping the listener then gives
        /// a URL nothing answers on, for the failure cases.
        /// </summary>
        private static string ClosedPortUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://localhost:" + port;
        }

        [Fact]
        public void LoadLeavesOutHiddenHostsAndConnections()
        {
            // Plan is listed both by its connection and by its admin host.
            Assert.Contains("Plan", Load(Hide(false, "http://tm1:1001"), true).Keys);
            // With the admin host hidden as well, Plan is gone and only the other two instances
            // remain; the keys are sorted before comparing, so their order does not matter.
            Assert.Equal(new[] { "New Plan", "Old" }, Load(Hide(true, "http://tm1:1001"), true).Keys.OrderBy(x => x));
        }

        [Fact]
        public void LoadAddsPulseConnectionsOfTheServerGroup()
        {
            // Turns on Pulse instances in the stub's Arc settings, so that preferences naming
            // server group "grp" add that group's services.
            _stub.Server.Model.Settings["UsePulseInstances"] = true;
            _stub.Server.Model.Settings["PulseURL"] = "http://pulse:8099";

            Assert.Contains("Pulsed", Load(new ArcUserPreferences { ServerGroupName = "grp" }, true).Keys);

            // Settings without admin hosts and a server group without services still load.
            _stub.Server.Model.Settings.Remove("AdminHosts");
            _stub.Server.Model.PulseSettings.Add(new JObject { ["ServerName"] = "bare" });
            var bare = Load(new ArcUserPreferences { ServerGroupName = "bare" }, true);
            Assert.Contains("Plan", bare.Keys);
            Assert.DoesNotContain("Pulsed", bare.Keys);

            // A service without a connection URL is reached on this machine at its REST port.
            ((JObject)_stub.Server.Model.PulseSettings[0]["Services"][0]).Remove("ConnectionURL");
            _stub.Server.Model.Instance("Pulsed").ConnectionURL = "https://localhost:12360";
            Assert.Contains("Pulsed", Load(new ArcUserPreferences { ServerGroupName = "grp" }, true).Keys);
        }

        [Fact]
        public void SecondLoadKeepsInstancesAndParksVanishedOnes()
        {
            // Login hands back Plan already signed in; later loads without preferences must return
            // this very object.
            var plan = _stub.Login();

            Assert.Same(plan, Load(null)["Plan"]);
            Assert.True(Instances.IsLoggedIn());
            Assert.Equal(1, Instances.LoggedInCount());
            Assert.Same(plan, Instances.GetLoggedInInstances().Single());
            // The fragment names the instance as "plan" in lower case, yet it resolves to Plan.
            Assert.Same(plan, Instances.FromUrl("http://arc/#/instance/plan/cube"));
            Assert.Same(Instances.Current["New Plan"], Instances.FromUrl("http://arc/#/instance/New Plan/cube"));

            // Hiding Plan drops it from the result. Loading again without preferences gives a new
            // Plan object that still carries the stub's session cookie, so the earlier login is
            // taken over.
            Assert.DoesNotContain("Plan", Load(Hide(true, "http://tm1:1001")).Keys);
            var back = Load(null)["Plan"];
            Assert.NotSame(plan, back);
            Assert.Contains(StubServerCookie, back.GetCookies().Keys);

            // New settings pushed through Instances reach the instance that was brought back.
            var changed = new Settings();
            Instances.UpdateSettings(changed);
            Assert.Same(changed, back.Settings);

            // A failing settings request leaves the instances as they were.
            var current = Instances.Current;
            Assert.Same(current, Instances.Load(ClosedPortUrl(), _stub.Settings, null, null, false));
        }

        private const string StubServerCookie = ArcServerStub.StubServer.SessionCookie;

        [Fact]
        public void SettingsOpenTakesArcValuesAndKeepsThemWhenArcFails()
        {
            var settings = _stub.Settings;
            // These values come from the stub's Arc settings, not from the local file.
            Assert.True(settings.EnablePulseLogging);
            Assert.Equal("http://pulse:8099", settings.PulseServer);
            Assert.Equal(new[] { 7, 8 }, new[] { settings.SheetCellSeekMaxRow, settings.SheetCellSeekMaxColumn });
            Assert.True(settings.PulseSendLogs && settings.PulseLogIncludeMdx && settings.SingleRequestApplicationUpdate && settings.EnableArcAssistant);

            // Refreshing against a closed port fails, but the Arc values already taken stay in
            // memory. The settings file on disk never gains them, so it contains no "pulse" text.
            settings.RefreshFromArc(ClosedPortUrl());
            Assert.Equal("http://pulse:8099", settings.PulseServer);
            Assert.DoesNotContain("pulse", File.ReadAllText(_stub.SettingsPath));
        }

        [Fact]
        public void ArcParsesMdx()
        {
            // One query exercises a calculated member, NON EMPTY with a cross join on axis 0, the
            // FROM cube and a one-member WHERE slicer.
            var parsed = _stub.Login().ParseMDX("WITH MEMBER [Measure].[Twice] AS [Measure].[Amount]*2 SELECT NON EMPTY {[Region].[All].Children} * {[Measure].[Twice]} ON 0 FROM [Budget] WHERE ([Region].[Region].[East])");

            Assert.Equal("[Measure].[Twice]", parsed.With.Single().Name);
            Assert.True(parsed.Select.Axes[0].IsNonEmpty && parsed.Select.Axes[0].IsCrossJoin);
            Assert.Equal("{[Measure].[Twice]}", parsed.Select.Axes[0].Sets[1].Clause);
            Assert.Equal("Budget", parsed.From);
            Assert.Equal("East", parsed.Where.Single().Element);
        }

        [Fact]
        public void ArcAssistantAnswersThePrompt()
        {
            // The stub's assistant reply contains the prompt it was sent.
            Assert.Contains("How are sales?", _stub.Login().ArcAssistantRequest("Bearer t", "How are sales?", 100, 0.5f));
        }

        [Fact]
        public void McpCatalogConnectCallAndDisconnect()
        {
            // A fresh session token per client, so the stub starts it with no MCP servers
            // connected.
            IArcMcpClient client = new ArcMcpClient(_stub.Server.Url, ArcMcpClient.NewSessionToken());
            Assert.Equal("TM1 model", client.GetCatalogAsync().Result.Servers.Single().Label);

            // Wait wraps the failure in an AggregateException; the wrong key gets HTTP 403 from
            // the stub as an ArcMcpException.
            var refused = Assert.Throws<AggregateException>(() => client.ConnectAsync("tm1", "wrong").Wait());
            Assert.Contains("HTTP 403", Assert.IsType<ArcMcpException>(refused.InnerException).Message);

            client.ConnectAsync("tm1", "k1").Wait();
            var catalog = client.GetCatalogAsync().Result;
            // After connecting with the right key, the single listed tool maps back to server
            // "tm1".
            Assert.Equal("tm1", catalog.FindServerForTool(catalog.Tools.Single().Name).Name);
            Assert.Contains("Budget", client.CallToolAsync("mcp_tm1_list_cubes", new JObject { ["instance"] = "Plan" }).Result);

            client.DisconnectAsync("tm1").Wait();
            // Disconnecting removes that server's tools from the catalog.
            Assert.Empty(client.GetCatalogAsync().Result.Tools);
        }

        [Fact]
        public void McpSessionIsTakenOnlyFromArcsOrigin()
        {
            // The key is padded with spaces so the test checks that GetApiKey trims it.
            var json = JsonConvert.SerializeObject(new { origin = _stub.Server.Url, token = "t1", keys = new { tm1 = " k1 " } });

            // The page URL carries a "/#/" path after Arc's origin and is still accepted; a page
            // from another origin gives null.
            var session = ArcMcpSession.Parse(json, _stub.Server.Url + "/#/");
            Assert.Equal("t1", session.Token);
            Assert.Equal("k1", session.GetApiKey("tm1"));
            Assert.Null(ArcMcpSession.Parse(json, "http://elsewhere:7070"));
        }

        [Fact]
        public void IconsLoadAndComeFromTheCache()
        {
            // The "fa-" prefix is optional, and the default size gives 32-pixel icons. The same
            // name in black comes back as the cached object, while another colour gives a new one.
            var icon = FontAwesome.Load("fa-info");
            Assert.Equal(32, icon.Width);
            Assert.Same(icon, FontAwesome.Load("info", Color.Black));
            Assert.Equal(16, FontAwesome.Load("list-alt", 16).Width);
            Assert.NotSame(icon, FontAwesome.Load("info", Color.Red, 32));
        }

        [Fact]
        public void PageScriptsParkTakeAndForgetOutcomes()
        {
            // Three calls get their own IDs: one resolves, one throws, and one is forgotten before
            // it is taken.
            var ok = ArcPageScript.NewCallId();
            var failed = ArcPageScript.NewCallId();
            var forgotten = ArcPageScript.NewCallId();
            // The harness fakes just enough of Angular for the page scripts to run: window, a
            // wrapper element and an injector whose $rootScope defers work with setTimeout. The
            // results are read after 50 ms so the promise has settled. ok is taken twice to show
            // that an outcome can be taken only once.
            var harness = string.Join("\n",
                "var $rootScope = { $evalAsync: function (f) { setTimeout(f, 0); } };",
                "var injector = { get: function (name) { return name === '$rootScope' ? $rootScope : null; } };",
                "global.window = global;",
                "global.document = { getElementById: function (id) { return id === 'wrapper' ? {} : null; } };",
                "global.angular = { element: function (e) { return { injector: function () { return injector; } }; } };",
                "eval(" + JsonConvert.SerializeObject(ArcPageScript.Start(ok, "function (injector) { return Promise.resolve(40 + 2); }")) + ");",
                "eval(" + JsonConvert.SerializeObject(ArcPageScript.Start(failed, "function (injector) { throw new Error('no cube'); }")) + ");",
                "eval(" + JsonConvert.SerializeObject(ArcPageScript.Start(forgotten, "function (injector) { return 1; }")) + ");",
                "eval(" + JsonConvert.SerializeObject(ArcPageScript.Forget(forgotten)) + ");",
                "setTimeout(function () { console.log(JSON.stringify([" +
                    string.Join(",", new[] { ok, failed, forgotten, ok }.Select(x => "eval(" + JsonConvert.SerializeObject(ArcPageScript.Take(x)) + ")")) +
                "])); }, 50);");
            var file = Path.GetTempFileName();
            File.WriteAllText(file, harness);
            // Needs node on the PATH; the harness prints one JSON array on standard output.
            var node = Process.Start(new ProcessStartInfo("node", file) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = node.StandardOutput.ReadToEnd();
            node.WaitForExit();
            File.Delete(file);

            var taken = JArray.Parse(output);
            // Each taken outcome is itself a JSON string holding either result or error.
            Assert.Equal(42, (int)JObject.Parse((string)taken[0])["result"]);
            Assert.Equal("no cube", (string)JObject.Parse((string)taken[1])["error"]);
            Assert.Equal(JTokenType.Null, taken[2].Type);
            // The second Take of ok gives null because the first one already consumed it.
            Assert.Equal(JTokenType.Null, taken[3].Type);
        }
    }
}
