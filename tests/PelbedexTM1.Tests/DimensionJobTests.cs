/*
 * Checks dimension, hierarchy, subset and view lookups of a logged-in Plan instance against the
 * Region dimension, where All holds East and West and West has weight 2. The constructor logs in
 * once per test, since xUnit builds a new object for each. DirectAndQueued runs a check first with
 * the settings as loaded and then with UseBatchRequests on. The switch is never turned back, so
 * any assertion after DirectAndQueued in the same test also goes through $batch. Run only blocks
 * for a task's result; a failing task throws an AggregateException, which Assert.ThrowsAny
 * accepts.
 */
using System;
using System.Linq;
using Pelbedex.TM1.API;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    /// <summary>
    /// Each job runs direct and, where the library can queue it, through $batch.
    /// </summary>
    public class DimensionJobTests : IDisposable
    {
        private readonly ArcStub _stub = new ArcStub();
        private readonly Instance _plan;

        public DimensionJobTests()
        {
            _plan = _stub.Login();
        }

        public void Dispose()
        {
            _stub.Dispose();
        }

        private void DirectAndQueued(Action check)
        {
            check();
            // Left on for the rest of the test; the next test gets fresh settings from its own
            // ArcStub.
            _stub.Settings.UseBatchRequests = true;
            check();
        }

        private T Run<T>(System.Threading.Tasks.Task<T> task)
        {
            // Result blocks and wraps failures in AggregateException, which is why tests read
            // InnerException for the message.
            return task.Result;
        }

        [Fact]
        public void ElementLookups()
        {
            DirectAndQueued(() =>
            {
                // Indexes run All 1, East 2, West 3, so a number is a position: 3 finds West.
                Assert.Equal(2, Run(_plan.GetDimensionElement("Region", "Region", "East", null)).Index);
                Assert.Equal("East", Run(_plan.GetDimensionElement("Region", "Region", "Old^East", null)).Name);
                Assert.Equal("West", Run(_plan.GetDimensionElement("Region", "Region", 3d, null)).Name);
                // With a subset name the number counts within that subset: the first of Leaves is
                // East, the first of Mine is West.
                Assert.Equal("East", Run(_plan.GetDimensionElement("Region", "Region", 1d, "Leaves")).Name);
                Assert.Equal("West", Run(_plan.GetDimensionElement("Region", "Region", 1d, "Mine")).Name);
                Assert.Equal("All", Run(_plan.GetFirstElement("Region", "Region")).Name);
                Assert.Equal(3, Run(_plan.GetElementIndex("Region", "Region", "West")).Index);
                Assert.Equal("Consolidated", Run(_plan.GetElementType("Region", "Region", "All")).Type);
                Assert.Equal("Everywhere", Run(_plan.GetElementDetails("Region", "Region", "All")).Attributes["Caption"]);
                // All sits at level 1, one above the leaves, and the hierarchy has 2 levels.
                Assert.Equal(1, Run(_plan.GetElementLevel("Region", "Region", "All")));
            });
            // These two run only queued, because the switch stays on.
            Assert.Equal("All", Run(_plan.GetDefaultHierarchyMember("Region", "Region")).Name);
            // The attribute key drops spaces and capitals: Sales Manager is read as salesmanager.
            Assert.Equal("Kim", Run(_plan.GetHierarchyElements("Region", "Region"))[2].Attributes["salesmanager"]);
        }

        [Fact]
        public void HierarchyShape()
        {
            DirectAndQueued(() =>
            {
                Assert.Equal(3, Run(_plan.GetHierarchySize("Region", "Region")));
                Assert.Equal(2, Run(_plan.GetHierarchyLevelsNumber("Region", "Region")));
                // Components are numbered from 1: All has two, so 2 is West and 3 gives null.
                Assert.Equal("West", Run(_plan.GetElementComponent("Region", "Region", "All", 2)).Name);
                Assert.Null(Run(_plan.GetElementComponent("Region", "Region", "All", 3)));
                Assert.Equal(2, Run(_plan.GetElementComponentsNumber("Region", "Region", "All")));
                Assert.True(Run(_plan.ElementIsComponent("Region", "Region", "West", "All")));
                // All is not a component of East, so the reverse order is false.
                Assert.False(Run(_plan.ElementIsComponent("Region", "Region", "All", "East")));
                Assert.Equal("All", Run(_plan.GetElementParent("Region", "Region", "East", 1)).Name);
                Assert.Equal(1, Run(_plan.GetElementParentsNumber("Region", "Region", "West")));
                Assert.Equal(2d, Run(_plan.GetElementWeight("Region", "Region", "West", "All")));
            });
        }

        [Fact]
        public void ChecksReportMissingObjects()
        {
            DirectAndQueued(() =>
            {
                // A check returns null when the object exists and otherwise a message naming what
                // is missing.
                Assert.Null(Run(_plan.CheckDimensionElement("Region", "Region", "East")));
                Assert.Contains("Nowhere", Run(_plan.CheckDimensionElement("Region", "Region", "Nowhere")));
                Assert.Null(Run(_plan.CheckDimensionHierarchy("Region", "Region")));
                Assert.Contains("Other", Run(_plan.CheckDimensionHierarchy("Region", "Other")));
                Assert.Null(Run(_plan.CheckSubsetElement("Region", "Region", "Leaves", "East")));
                // Mine holds only West, so East is reported missing from it.
                Assert.Contains("East", Run(_plan.CheckSubsetElement("Region", "Region", "Mine", "East", true)));
            });
        }

        [Fact]
        public void Attributes()
        {
            DirectAndQueued(() => Assert.Equal("Eastern", Run(_plan.GetElementAttribute("Region", "Region", "East"))["caption"]));
            // The listed names keep their spaces, unlike the names the type lookup below accepts.
            Assert.Equal(new[] { "Caption", "Sales Manager" }, Run(_plan.GetHierarchyAttributes("Region", "Region")).Select(x => x.Name));

            // The type cache keeps attribute names without spaces.
            Assert.Equal("String", Run(_plan.GetHierarchyAttributeType("Region", "Region", "salesmanager")));
            Assert.ThrowsAny<Exception>(() => Run(_plan.GetHierarchyAttributeType("Region", "Region", "Sales Manager")));
            _plan.ClearDimensionHierarchyAttributesCache();
            // Caption still resolves after the cache is cleared, as an Alias.
            Assert.Equal("Alias", Run(_plan.GetHierarchyAttributeType("Region", "Region", "Caption")));
        }

        [Fact]
        public void Subsets()
        {
            Assert.Equal("[Region].[Region].[Leaves]", Run(_plan.GetSubset("Region", "Region", "Leaves")).UniqueName);
            Assert.Equal("Mine", Run(_plan.GetSubset("Region", "Region", "Mine")).Name);
            // GetSubsets lists the public Leaves and Kids, and the private Mine only appears in
            // GetPrivateSubsets, yet GetSubset finds both kinds.
            Assert.Equal(new[] { "Leaves", "Kids" }, Run(_plan.GetSubsets("Region", "Region")).Select(x => x.Name));
            Assert.Equal("Mine", Run(_plan.GetPrivateSubsets("Region", "Region")).Single().Name);
            DirectAndQueued(() =>
            {
                // Kids has 2 members and Mine 1.
                Assert.Equal(2, Run(_plan.GetSubsetSize("Region", "Region", "Kids")));
                Assert.Equal(1, Run(_plan.GetSubsetSize("Region", "Region", "Mine")));
            });
            var ex = Assert.ThrowsAny<Exception>(() => Run(_plan.GetSubset("Region", "Region", "Gone")));
            Assert.Contains("Gone", ex.InnerException.Message);

            // The set holds All's children, and each element carries its parents.
            var session = Run(_plan.CreateSessionSet("Region", "Region", "{[Region].[All].Children}", false, true));
            Assert.Equal(new[] { "East", "West" }, session.Elements.Select(x => x.Name));
            Assert.Equal("All", session.Elements[0].Parents[0].Name);
        }

        [Fact]
        public void Views()
        {
            // With false the public view comes back, with true the private one.
            Assert.Equal("Quick {...}", Run(_plan.GetViews("Budget", false)).Single().Label);
            Assert.Equal("MyView", Run(_plan.GetViews("Budget", true)).Single().Name);

            var view = Run(_plan.GetNativeView("Forecast", "Grid", false));
            Assert.Equal(new[] { "East", "West" }, view.Rows[0].Subset.Elements.Select(x => x.Name));
            Assert.Equal("Measure", view.Columns[0].Subset.Hierarchy.Dimension.Name);
            Assert.Equal("Base", view.Titles[0].Selected.Name);
        }
    }
}
