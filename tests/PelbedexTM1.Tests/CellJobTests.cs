/*
 * Exercises one Instance against the StubServer: sessions and sign-in, server and cube metadata,
 * MDX queries in their several result shapes, and cell writes made directly, through $batch and
 * inside sandboxes. xUnit makes a new class object for each test, so the _stub field starts a
 * fresh server each time and Dispose stops it; writes made in one test never reach another. Most
 * tests log in to "Plan", whose version lies between 11.6 and 12.0, and some to "New Plan". Budget
 * Amount starts at East 3 and West 4, and All sums them with West weighted 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class CellJobTests : IDisposable
    {
        /// <summary>
        /// Asks for Amount on the children of All, which the server answers with East and West in
        /// that order.
        /// </summary>
        private const string RowsMdx = "SELECT {[Measure].[Amount]} ON 0, {[Region].[All].Children} ON 1 FROM [Budget]";
        // The v12 instance's element, with the quotes that names may hold.
        private const string BSide = "B's \"Side\"";

        private readonly ArcStub _stub = new ArcStub();

        public void Dispose()
        {
            _stub.Dispose();
        }

        [Fact]
        public void SessionCookiesCarryOverAndClosingEndsIt()
        {
            var instance = _stub.Login();
            Assert.Equal("admin", instance.ActiveUser().Result.Name);

            // Load gives a new Instance with no session; the cookies copied from the logged-in one
            // let Login succeed without credentials.
            var fresh = _stub.Load()["Plan"];
            fresh.RestoreCookies(instance.GetCookies());
            fresh.Login().Wait();
            Assert.True(fresh.IsLoggedIn);
            fresh.Logout();
            Assert.False(fresh.IsLoggedIn);

            // After CloseSession the next call fails as unauthorized, and the instance marks
            // itself logged out.
            instance.CloseSession().Wait();
            var ex = Assert.ThrowsAny<Exception>(() => instance.ActiveUser().Wait());
            // Wait wraps the failure in an AggregateException, so the APIException sits in
            // InnerException.
            Assert.True(((APIException)ex.InnerException).IsUnauthorized);
            Assert.False(instance.IsLoggedIn);
        }

        [Fact]
        public void BearerTokenLogsIn()
        {
            var instance = _stub.Load()["Plan"];
            // The server issues the token for the admin user of Plan, and it is set as the header
            // before Login, which then takes no credentials.
            instance.SetArcAuthorizationHeader("Bearer " + _stub.Server.IssueToken(_stub.Server.Model.Instance("Plan"), "admin"));

            instance.Login().Wait();

            Assert.Equal("admin", instance.ActiveUser().Result.Name);
        }

        [Fact]
        public void ServerMetadata()
        {
            var instance = _stub.Login();

            Assert.Equal("Plan", instance.Configuration().Result.ServerName);
            Assert.True(instance.Cubes["Forecast"].HasSandboxDimension);
            Assert.Equal(new[] { "Region", "Measure" }, instance.CubeDimensions("Forecast"));
            Assert.True(instance.VersionComparison("11.6") > 0 && instance.VersionComparison("12.0") < 0);

            // Clearing the cache empties Cubes; LoadCubes fetches from the server again, which
            // holds two cubes.
            instance.ClearCubesCache();
            Assert.Empty(instance.Cubes);
            Assert.Equal(2, instance.LoadCubes().Result.Length);
        }

        [Fact]
        public void PicklistOfACell()
        {
            var instance = _stub.Login();

            var cell = instance.ExecuteMDXCheckPicklist(instance.BuildMDX("Budget", "East", "Note")).Result.Cells[0];

            Assert.True(cell.HasPicklist);
            Assert.Equal(new[] { "ok", "late" }, cell.PicklistValues);
        }

        [Fact]
        public void CellPropertiesLeadToDrillThrough()
        {
            var instance = _stub.Login();

            var mdx = instance.BuildMDX("Budget", "East", "Amount");
            var result = instance.GetCellProperties(mdx).Result;
            Assert.Equal("Detail", result.Cells[0].DrillthroughScripts.Single().Name);

            // The cellset ID returned by GetCellProperties builds a relative path to that cell's
            // drill-through scripts, which yields the same single Detail script.
            var scripts = instance.ExecuteMDXDrillThrough("Cellsets('" + result.ID + "')/Cells(0)/DrillthroughScripts").Result;
            Assert.Equal("Detail", scripts.Single().Name);

            instance.Sandbox = "Draft";
            instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 50, "East", "Amount")).Wait();
            // Written values read back as double and the server's stored values as long;
            // Assert.Equal on object compares the boxed type too, so 50d and 3L must match
            // exactly. With true as second argument the same cell reports 3, the value it held
            // before the sandbox write.
            Assert.Equal(50d, instance.GetCellProperties(mdx).Result.Cells[0].Value);
            Assert.Equal(3L, instance.GetCellProperties(mdx, true).Result.Cells[0].Value);
        }

        [Fact]
        public void CellsetLayouts()
        {
            var instance = _stub.Login();

            // Only the row axis comes back, with ordinal 1, and each member carries its parent and
            // level.
            var rows = instance.ExecuteMDXRows(RowsMdx).Axes.Single();
            Assert.Equal(1, rows.Ordinal);
            Assert.Equal(new[] { "East", "West" }, rows.Tuples.Select(x => x.Members[0].Name));
            Assert.Equal("All", rows.Tuples[0].Members[0].Parent.Name);
            Assert.Equal(0, rows.Tuples[0].Members[0].Level.Number);

            var form = instance.ExecuteMDXActiveForm(RowsMdx);
            Assert.Equal("Budget", form.Cube.Name);
            Assert.Equal("Region", form.Axes[1].Hierarchies[0].Dimension.Name);
            Assert.Equal(new object[] { 3L, 4L }, form.Cells.Select(x => x.Value));

            // The cellset's ID is kept so its axes can be fetched again with attribute, private
            // subset and localized caption data.
            var id = instance.ExecuteMDX(RowsMdx, true).Result.ID;
            var axes = instance.GetAxesFromCellset(id, true).Result.Axes;
            Assert.Equal("Caption", axes[1].Hierarchies[0].ElementAttributes.Single().Name);
            Assert.Equal("Mine", axes[1].Hierarchies[0].PrivateSubsets.Single().Name);
            Assert.Equal("Ost", axes[1].Tuples[0].Members[0].LocalizedAttributes[0].Attributes["caption"]);

            instance.CellsetDelete(id);
            var watch = Stopwatch.StartNew();
            // CellsetDelete is not waited on, so the loop polls until fetching the axes faults and
            // fails the test after 5 seconds; ContinueWith turns the fault into true, so no
            // exception escapes.
            while (instance.GetAxesFromCellset(id, false).ContinueWith(t => t.IsFaulted).Result == false)
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "cellset not deleted");
            }
        }

        [Fact]
        public void SetExpressions()
        {
            var instance = _stub.Login();

            Assert.Equal("[Region].[Region].[West]", instance.ExecuteMDXSetExpression("{[Region].[All].Children}").Result.Tuples[1].Members[0].UniqueName);
            // With 1 as second argument only one tuple is returned, while Cardinality still counts
            // all 3 members of the hierarchy.
            var limited = instance.ExecuteMDXSetExpression("TM1SUBSETALL([Region].[Region])", 1, false).Result;
            Assert.Equal(3, limited.Cardinality);
            Assert.Single(limited.Tuples);
            Assert.Equal("Eastern", instance.ExecuteMDXSetExpressionNoLimit("{[Region].[East]}").Result.Tuples[0].Members[0].Attributes["Caption"]);
            Assert.Equal("Consolidated", instance.ExecuteMDXSetExpressionActiveForm("{[Region].[All]}").Result.Tuples[0].Members[0].Element.Type);

            // An unknown member fails the task, and the message names it.
            var ex = Assert.ThrowsAny<Exception>(() => instance.ExecuteMDXSetExpression("{[Region].[Nowhere]}").Wait());
            Assert.Contains("Nowhere", ex.InnerException.Message);

            // From here the same kind of query runs through $batch and must still return the
            // localized caption.
            _stub.Settings.UseBatchRequests = true;
            Assert.Equal("Ost", instance.ExecuteMDXSetExpression("{[Region].[East]}", 0, true).Result.Tuples[0].Members[0].LocalizedAttributes[0].Attributes["Caption"]);

            // Each expression gets its own response in order: East alone counts 1, the hierarchy's
            // members count 3.
            var batch = instance.ExecuteMDXSetExpressionsBatch(new[] { "{[Region].[East]}", "[Region].[Region].Members" }, true).Result;
            Assert.Equal(new[] { 1, 3 }, batch.responses.Select(x => x.body.Cardinality));
            Assert.Equal("Leaves", batch.responses[0].body.Hierarchies[0].Subsets[0].Name);
            // The name with an apostrophe and double quotes must survive escaping into MDX inside
            // a batch on New Plan.
            Assert.Equal(1, _stub.Login("New Plan").ExecuteMDXSetExpressionsBatch(new[] { "{[Item].[" + BSide + "]}" }, false).Result.responses[0].body.Cardinality);
        }

        [Fact]
        public void WritesOfSeveralCells()
        {
            var instance = _stub.Login();

            // The value "9" goes to both cells; All sums East with weight 1 and West with weight
            // 2, so 9 + 2 × 9 = 27.
            instance.UpdateCubeCells(new List<IDB> { ArcStub.Cell(instance, "Budget", null, "East", "Amount"), ArcStub.Cell(instance, "Budget", null, "West", "Amount") }, "9").Wait();
            Assert.Equal(27d, ArcStub.Read(instance, "Budget", "All", "Amount"));

            // This overload takes element paths in URL form for each tuple instead of IDB cells.
            instance.UpdateCubeCells(new TM1CellUpdateRequest
            {
                Cube = "Cubes('Budget')",
                Cells = new List<TM1Tuple> { new TM1Tuple { Tuple = new List<string> { "Dimensions('Region')/Hierarchies('Region')/Elements('West')", "Dimensions('Measure')/Hierarchies('Measure')/Elements('Amount')" } } },
                Value = "1"
            }).Wait();
            // Only West changes to 1, so All becomes 9 + 2 × 1 = 11.
            Assert.Equal(11d, ArcStub.Read(instance, "Budget", "All", "Amount"));

            var fresh = _stub.Login("New Plan");
            fresh.UpdateCubeCells(new List<IDB> { ArcStub.Cell(fresh, "Stock", null, BSide) }, "8").Wait();
            Assert.Equal(8d, ArcStub.Read(fresh, "Stock", BSide));
        }

        [Fact]
        public void BatchWriteReportsEachCellOnOldAndNewServers()
        {
            var plan = _stub.Login();
            // Three cells go in one batch, and the middle one names a missing element.
            var responses = plan.BatchUpdateCubeCells<object>(new List<IDB>
            {
                ArcStub.Cell(plan, "Budget", 2, "East", "Amount"),
                ArcStub.Cell(plan, "Budget", 3, "Nowhere", "Amount"),
                ArcStub.Cell(plan, "Budget", 4, "West", "Amount"),
            }).Result.responses;

            // A successful entry has no body; the failed one carries the server's error message.
            Assert.Null(responses[0].body);
            Assert.Contains("Nowhere", responses[1].body.error.message);
            // The failing entry does not stop the third: East 2 and West 4 give All = 2 + 2 × 4 =
            // 10.
            Assert.Equal(10d, ArcStub.Read(plan, "Budget", "All", "Amount"));

            // A queued write that the server refuses fails its caller.
            _stub.Settings.UseBatchRequests = true;
            Assert.ThrowsAny<Exception>(() => plan.UpdateCubeCell(ArcStub.Cell(plan, "Budget", 1, "Nowhere", "Amount"), true).Wait());

            // From 12.2 on the entries' URLs are relative.
            var fresh = _stub.Login("New Plan");
            // 204 is the status of a successful write that returns no content.
            Assert.Equal(204, fresh.BatchUpdateCubeCells<object>(new List<IDB> { ArcStub.Cell(fresh, "Stock", 5, BSide) }).Result.responses[0].status);
            Assert.Equal(5d, ArcStub.Read(fresh, "Stock", BSide));
            fresh.UpdateCubeCell(ArcStub.Cell(fresh, "Stock", 6, BSide)).Wait();
            Assert.Equal(6d, ArcStub.Read(fresh, "Stock", BSide));
        }

        [Fact]
        public void SandboxKeepsItsOwnValues()
        {
            var instance = _stub.Login();

            instance.Sandbox = "Draft";
            instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 50, "East", "Amount")).Wait();
            Assert.Equal(50d, ArcStub.Read(instance, "Budget", "East", "Amount"));

            // [Base] selects the values outside any sandbox, where East still holds 3.
            instance.Sandbox = "[Base]";
            Assert.Equal(3d, ArcStub.Read(instance, "Budget", "East", "Amount"));

            instance.Sandbox = "Ghost";
            // Writing into a sandbox the server does not have fails.
            Assert.ThrowsAny<Exception>(() => instance.UpdateCubeCell(ArcStub.Cell(instance, "Budget", 1, "East", "Amount")).Wait());
        }
    }
}
