/*
 * Runs a StubServer built from TestModel.json on a loopback port and opens Settings from a
 * temporary settings file whose Url points at it, so every test talks to a local server. The
 * constructor must finish before Load, Login or the static helpers are used. Login builds on Load,
 * and Cell and Read query the given Instance for cube dimensions and run MDX through it. Dispose
 * stops the server and deletes the temporary folder, and the assembly attribute makes xUnit run
 * test collections one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ArcServerStub;
using Pelbedex.TM1.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbedex.TM1.Tests
{
    /// <summary>
    /// Starts the Arc stand-in on a free loopback port with the tests' model, and opens the
    /// settings the way the add-in does, pointed at it.
    /// </summary>
    public sealed class ArcStub : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name gives each ArcStub its own settings file, so no two fixtures
        /// share or overwrite one.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pelbedex-" + Guid.NewGuid().ToString("N"));

        public StubServer Server { get; }
        /// <summary>
        /// Tests set UseBatchRequests on this object after logging in, and then use instances
        /// loaded through it.
        /// </summary>
        public Settings Settings { get; }
        public string SettingsPath => Path.Combine(_folder, "desktop.settings.yml");

        public ArcStub()
        {
            Server = new StubServer(Model.Load(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestModel.json"))));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // at once so the server can bind that port itself.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server.Start(port);

            Directory.CreateDirectory(_folder);
            // The file holds two YAML keys, IsRemoteUrl and Url, and must be written before
            // Settings.Open reads it.
            File.WriteAllText(SettingsPath, "IsRemoteUrl: true\nUrl: " + Server.Url + "\n");
            Settings = Settings.Open(SettingsPath);
        }

        public Instances Load()
        {
            // Each call loads the instances again, which gives tests an Instance with no session
            // of its own.
            return Instances.Load(Server.Url, Settings, null, null, true);
        }

        public Instance Login(string name = "Plan")
        {
            var instance = Load()[name];
            // Wait blocks until the login task ends, so a refused login surfaces here as an
            // AggregateException.
            instance.Login(Basic("admin", "secret")).Wait();
            return instance;
        }

        public static string Basic(string user, string password)
        {
            // This is the standard HTTP Basic value: for user "a" and password "b" the text "a:b"
            // becomes "Basic YTpi".
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public static IDB Cell(Instance instance, string cube, object value, params string[] elements)
        {
            // Elements match dimensions by position: element i goes to CubeDimensions(cube)[i],
            // used as both dimension and hierarchy name, so passing more elements than the cube
            // has dimensions fails at indexing.
            var dimensions = instance.CubeDimensions(cube);
            return new TestCell
            {
                Instance = instance.Name,
                Cube = cube,
                Value = value,
                Tuple = elements.Select((x, i) => (IMember)new TestMember { Dimension = dimensions[i], Hierarchy = dimensions[i], Element = x }).ToArray()
            };
        }

        public static object Read(Instance instance, string cube, params string[] elements)
        {
            // Blocks on the query and returns only the first cell's value, so the elements should
            // pin down a single cell.
            return instance.ExecuteMDX(instance.BuildMDX(cube, elements)).Result.Cells[0].Value;
        }

        public void Dispose()
        {
            // The server is stopped before the folder holding its settings file is removed
            // recursively.
            Server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Holds the IDB properties; Result is never set by the helpers here.
        /// </summary>
        private class TestCell : IDB
        {
            public string Instance { get; set; }
            public string Cube { get; set; }
            public object Value { get; set; }
            public object Result { get; set; }
            public IMember[] Tuple { get; set; }
        }

        private class TestMember : IMember
        {
            public string Dimension { get; set; }
            public string Hierarchy { get; set; }
            public string Element { get; set; }
            /// <summary>
            /// The expression members return null and IsCustomRollup is false; only Dimension,
            /// Hierarchy and Element carry data.
            /// </summary>
            public string HierarchyExpression => null;
            public int Index { get; set; }
            public string VirtualMemberExpression => null;
            public bool IsCustomRollup => false;
            public string ElementExpression => null;
            /// <summary>
            /// Renaming overwrites Element, and GetPriorElementName returns the current name, so no
            /// earlier name is kept.
            /// </summary>
            public void UpdateElementName(string elementName) { Element = elementName; }
            public bool IsSubset { get; set; }
            public string GetPriorElementName() { return Element; }
            public string SubsetName { get; set; }
        }
    }
}
