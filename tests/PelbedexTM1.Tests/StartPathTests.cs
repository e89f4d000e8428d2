/*
 * Runs the API client against ArcStub, a stub server that each test builds and disposes. The tests
 * cover listing instances, logging in, failing auth, reading cells in two response formats and
 * writing cells directly, through batches and asynchronously.
 */
using System;
using System.Linq;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class StartPathTests : IDisposable
    {
        private readonly ArcStub _stub = new ArcStub();

        public void Dispose()
        {
            _stub.Dispose();
        }

        [Fact]
        public void LoadListsTheArcInstances()
        {
            var instances = _stub.Load();

            Assert.Equal(new[] { "New Plan", "Old", "Plan" }, instances.Keys.OrderBy(x => x).ToArray());
            // The instance is looked up as "plan" although it is listed as "Plan", so the key
            // lookup ignores case.
            Assert.Equal(_stub.Server.Url, instances["plan"].BaseUrl);
            // Loading the instances does not log in to any of them.
            Assert.False(Instances.IsLoggedIn());
        }

        [Fact]
        public void LoginLoadsCubes()
        {
            var instance = _stub.Login();

            Assert.True(instance.IsLoggedIn);
            Assert.Equal(new[] { "Region", "Measure" }, instance.CubeDimensions("Budget"));
        }

        [Fact]
        public void WrongPasswordLeavesInstanceLoggedOutWithTheServersScheme()
        {
            var instance = _stub.Load()["Plan"];

            // Wait wraps failures in an AggregateException, so ThrowsAny is used here and the real
            // error is read from InnerException below.
            Assert.ThrowsAny<Exception>(() => instance.Login(ArcStub.Basic("admin", "wrong")).Wait());
            Assert.False(instance.IsLoggedIn);

            var ex = Assert.ThrowsAny<Exception>(() => instance.LoadCubes().Wait());
            Assert.True(((APIException)ex.InnerException).IsUnauthorized);
            // After a failed login, the header still uses the server's Basic scheme.
            Assert.StartsWith("Basic", instance.AuthorizationHeader);
        }

        [Fact]
        public void ReadsConsolidatedCellCompactAndFull()
        {
            // Plan is 11.8.1 and gets the compact form; Old is 11.5.0 and gets the full one.
            Assert.Equal(11d, ArcStub.Read(_stub.Login(), "Budget", "All", "Amount"));
            // Reading a string cell returns the text itself, while Amount gives a double.
            Assert.Equal("ok", ArcStub.Read(_stub.Login(), "Budget", "East", "Note"));
            // Reading from the Old instance returns the value as a long, not a double.
            Assert.Equal(7L, ArcStub.Read(_stub.Login("Old"), "Stock", "A"));
        }

        [Fact]
        public void WritesCellDirectQueuedAndAsync()
        {
            var instance = _stub.Login();

            instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 5, "East", "Amount")).Wait();
            Assert.Equal(5d, ArcStub.Read(instance, "Budget", "East", "Amount"));

            // The request flags on the stub's Settings are switched between writes, so each write
            // goes through a different path.
            _stub.Settings.UseBatchRequests = true;
            instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 6, "East", "Amount"), true).Wait();
            Assert.Equal(6d, ArcStub.Read(instance, "Budget", "East", "Amount"));

            _stub.Settings.UseBatchRequests = false;
            _stub.Settings.UseAsyncRequest = true;
            instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 8, "West", "Amount")).Wait();
            // This reads the consolidated All element, not West itself, so the check confirms the
            // async write to West changed the total.
            Assert.Equal(22d, ArcStub.Read(instance, "Budget", "All", "Amount"));
        }
    }
}
