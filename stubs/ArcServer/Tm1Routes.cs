/*
 * Stand-in for the Arc and TM1 servers: the TM1 REST routes of one instance, answered from the
 * model and what earlier requests changed. A route is found by the method and the shape of the
 * resource path, keyed segments written as "()", for example "POST Cubes()/tm1.Update".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public partial class Tm1Routes
    {
        private static readonly Regex AsyncPattern = new Regex(@"^(?:api/v1/)?_async\('([^']+)'\)$");

        private readonly StubServer _server;
        private readonly Session _session;
        private readonly StubRequest _request;
        private readonly InstanceModel _instance;
        private List<Segment> _segments;

        public Tm1Routes(StubServer server, Session session, StubRequest request)
        {
            _server = server;
            _session = session;
            _request = request;
            _instance = session.Instance;
        }

        public static string AsyncId(string resource)
        {
            var match = AsyncPattern.Match(resource);
            return match.Success ? match.Groups[1].Value : null;
        }

        private string Sandbox
        {
            get
            {
                string sandbox;
                return _request.Query.TryGetValue("!sandbox", out sandbox) ? FindSandbox(sandbox) : null;
            }
        }

        private string Key(int index)
        {
            return _segments[index].Key;
        }

        public StubResponse Handle(string resource)
        {
            _segments = Segment.Parse(resource);
            var route = _request.Method + " " + string.Join("/", _segments.Select(x => x.Key == null ? x.Name : x.Name + "()"));

            if (route.Contains(" Dimensions()/Hierarchies()"))
            {
                return Hierarchy(route.Substring(route.IndexOf("Hierarchies()") + 13).Replace("PrivateSubsets", "Subsets"));
            }

            switch (route)
            {
                case "GET Cubes()/Views":
                case "GET Cubes()/PrivateViews":
                case "GET Cubes()/Views()":
                case "GET Cubes()/PrivateViews()":
                    return Views(_instance.Cube(Key(0)), _segments[1].Name == "PrivateViews", Key(1));
                case "GET Configuration":
                    return StubResponse.Json(QueryNode.FromQuery(_request.Query).Shape(ToEnt(_instance.Configuration)));
                case "GET Cubes":
                    return List(_instance.Cubes.Select(CubeEnt));
                case "POST ActiveSession/tm1.Close":
                    _server.EndSession(_session);
                    return StubResponse.Empty();
                case "GET ActiveUser":
                    // The user is built from the session's user name alone: FriendlyName repeats
                    // the name, and Type, IsActive and Enabled are fixed. TM1 instead reports the
                    // user's stored entry.
                    return One(new Ent { ["Name"] = _session.User, ["FriendlyName"] = _session.User, ["Type"] = "User", ["IsActive"] = true, ["Enabled"] = true });
                case "POST ExecuteMDX":
                    return ExecuteMdx();
                case "GET Cellsets()":
                    return One(CellsetEnt(FindCellset(Key(0))));
                case "GET Cellsets()/Cells()/DrillthroughScripts":
                    return List((List<Ent>)((Func<object>)CellEnts(FindCellset(Key(0)))[int.Parse(Key(1))]["DrillthroughScripts"])());
                case "POST ExecuteMDXSetExpression":
                    return One(AxisEnt(MdxReader.SetExpression(_instance, (string)_request.Json["MDX"]), 0));
                case "DELETE Cellsets()":
                    if (!_server.Cellsets.Remove(Key(0))) throw new StubException(404, "Cellset '" + Key(0) + "' not found");
                    return StubResponse.Empty();
                case "POST Cubes()/tm1.Update":
                    Update(_instance.Cube(Key(0)), _request.Json);
                    return StubResponse.Empty();
                case "POST Update":
                    var body = _request.Json;
                    Update(_instance.Cube(Segment.Parse(Uri.UnescapeDataString((string)body["Cube@odata.bind"]))[0].Key), body);
                    return StubResponse.Empty();
            }
            return Objects(route) ?? throw new StubException(404, "Resource '" + resource + "' not found for " + _request.Method);
        }

        private Cellset FindCellset(string id)
        {
            Cellset cellset;
            if (!_server.Cellsets.TryGetValue(id, out cellset)) throw new StubException(404, "Cellset '" + id + "' not found");
            return cellset;
        }

        private StubResponse List(IEnumerable<Ent> items)
        {
            return StubResponse.Json(new JObject { ["value"] = QueryNode.FromQuery(_request.Query).Shape(items.ToList()) });
        }

        private StubResponse One(Ent item)
        {
            return StubResponse.Json(QueryNode.FromQuery(_request.Query).Shape(item));
        }

        private static Ent ToEnt(JObject json)
        {
            var ent = new Ent();
            foreach (var property in json)
            {
                ent[property.Key] = property.Value;
            }
            return ent;
        }

        private Ent CubeEnt(CubeModel cube)
        {
            return new Ent
            {
                ["Name"] = cube.Name,
                ["LastDataUpdate"] = cube.LastDataUpdate,
                ["LastSchemaUpdate"] = cube.LastSchemaUpdate,
                ["Dimensions"] = (Func<object>)(() => cube.DimensionModels.Select(DimensionEnt).ToList()),
            };
        }

        private Ent DimensionEnt(DimensionModel dimension)
        {
            return new Ent
            {
                ["Name"] = dimension.Name,
                ["UniqueName"] = "[" + dimension.Name + "]",
                ["Hierarchies"] = (Func<object>)(() => dimension.AllHierarchies.Select(HierarchyEnt).ToList()),
                ["DefaultHierarchy"] = (Func<object>)(() => HierarchyEnt(dimension)),
            };
        }

        private Ent HierarchyEnt(HierarchyModel hierarchy)
        {
            return new Ent
            {
                ["Name"] = hierarchy.Name,
                ["UniqueName"] = "[" + hierarchy.Dimension.Name + "].[" + hierarchy.Name + "]",
                ["Cardinality"] = hierarchy.Elements.Count,
                ["Dimension"] = (Func<object>)(() => DimensionEnt(hierarchy.Dimension)),
                ["DefaultMember"] = (Func<object>)(() => MemberEnt(new MemberRef { Hierarchy = hierarchy, Element = hierarchy.Default })),
                ["Elements"] = (Func<object>)(() => hierarchy.Elements.Select(x => ElementEnt(hierarchy, x)).ToList()),
                ["ElementAttributes"] = (Func<object>)(() => hierarchy.ElementAttributes.Select(x => new Ent { ["Name"] = x.Name, ["Type"] = x.Type }).ToList()),
                ["Subsets"] = (Func<object>)(() => hierarchy.Subsets.Select(x => SubsetEnt(hierarchy, x)).ToList()),
                ["PrivateSubsets"] = (Func<object>)(() => hierarchy.PrivateSubsets.Select(x => SubsetEnt(hierarchy, x)).ToList()),
            };
        }

        private Ent SubsetEnt(HierarchyModel hierarchy, SubsetModel subset)
        {
            return new Ent
            {
                ["Name"] = subset.Name,
                ["UniqueName"] = "[" + hierarchy.Dimension.Name + "].[" + hierarchy.Name + "].[" + subset.Name + "]",
                ["Expression"] = subset.Expression,
                ["Alias"] = subset.Alias,
                ["Hierarchy"] = (Func<object>)(() => HierarchyEnt(hierarchy)),
                ["Elements"] = (Func<object>)(() => SubsetElements(hierarchy, subset).Select(x => ElementEnt(hierarchy, x)).ToList()),
            };
        }

        // A dynamic subset is its expression evaluated now.
        private IEnumerable<ElementModel> SubsetElements(HierarchyModel hierarchy, SubsetModel subset)
        {
            return subset.Expression == null
                ? subset.Elements.Select(hierarchy.Element)
                : MdxReader.SetExpression(_instance, subset.Expression).Select(x => x[0].Element);
        }

        private Ent ElementEnt(HierarchyModel hierarchy, ElementModel element)
        {
            return new Ent
            {
                ["Name"] = element.Name,
                ["UniqueName"] = new MemberRef { Hierarchy = hierarchy, Element = element }.UniqueName,
                ["Type"] = element.IsConsolidated ? "Consolidated" : element.Type,
                ["Level"] = hierarchy.Level(element),
                ["Index"] = element.Index,
                ["Attributes"] = JObject.FromObject(element.Attributes),
                ["Parents"] = (Func<object>)(() => element.Parents.Select(x => ElementEnt(hierarchy, x)).ToList()),
                ["Components"] = (Func<object>)(() => hierarchy.ComponentsOf(element).Select(x => ElementEnt(hierarchy, x)).ToList()),
            };
        }

        private Ent MemberEnt(MemberRef member)
        {
            var hierarchy = member.Hierarchy;
            var element = member.Element;
            // Weight is always 1 in this stub, whereas TM1 gives the member's weight within its
            // parent.
            return new Ent
            {
                ["Name"] = element.Name,
                ["UniqueName"] = member.UniqueName,
                ["Type"] = element.IsConsolidated ? "Consolidated" : element.Type,
                ["Ordinal"] = element.Index - 1,
                ["Weight"] = 1,
                ["Attributes"] = JObject.FromObject(element.Attributes),
                ["Element"] = (Func<object>)(() => ElementEnt(hierarchy, element)),
                ["Parent"] = (Func<object>)(() => element.Parents.Count == 0 ? null : ElementEnt(hierarchy, element.Parents[0])),
                ["Hierarchy"] = (Func<object>)(() => HierarchyEnt(hierarchy)),
                ["Level"] = (Func<object>)(() => LevelEnt(hierarchy, hierarchy.Level(element))),
                ["LocalizedAttributes"] = (Func<object>)(() => element.LocalizedAttributes.Select(x => new Ent { ["LocaleID"] = x.Key, ["Attributes"] = JObject.FromObject(x.Value) }).ToList()),
            };
        }

        private static Ent LevelEnt(HierarchyModel hierarchy, int number)
        {
            var name = "Level" + number.ToString("000");
            return new Ent
            {
                ["Number"] = number,
                ["Name"] = name,
                ["UniqueName"] = "[" + hierarchy.Dimension.Name + "].[" + hierarchy.Name + "].[" + name + "]",
                ["Cardinality"] = hierarchy.Elements.Count(x => hierarchy.Level(x) == number),
                ["Type"] = 0,
            };
        }

        /// <summary>
        /// One axis of a cellset, or the answer to a set expression; its hierarchies are those of
        /// the first tuple.
        /// </summary>
        private Ent AxisEnt(List<List<MemberRef>> tuples, int ordinal)
        {
            return new Ent
            {
                ["Ordinal"] = ordinal,
                ["Cardinality"] = tuples.Count,
                ["Hierarchies"] = (Func<object>)(() => (tuples.FirstOrDefault() ?? new List<MemberRef>()).Select(x => HierarchyEnt(x.Hierarchy)).ToList()),
                ["Tuples"] = (Func<object>)(() => tuples.Select((tuple, i) => new Ent
                {
                    ["Ordinal"] = i,
                    ["Members"] = (Func<object>)(() => tuple.Select(MemberEnt).ToList()),
                }).ToList()),
            };
        }

        /// <summary>
        /// Runs the MDX and keeps the cellset. With tm1.compact=v0 in Accept the cells come as
        /// arrays in the $select order, after the cellset ID.
        /// </summary>
        private StubResponse ExecuteMdx()
        {
            var query = MdxReader.Query(_instance, (string)_request.Json["MDX"]);
            var cellset = new Cellset(_server.NewId("cellset"), query, Sandbox);
            _server.Cellsets[cellset.ID] = cellset;

            var node = QueryNode.FromQuery(_request.Query);
            var accept = _request.Header("Accept") ?? "";
            if (accept.Contains("tm1.compact=v0"))
            {
                QueryNode cellsNode;
                node.Expand.TryGetValue("Cells", out cellsNode);
                var fields = cellsNode?.Select?.ToList() ?? new List<string> { "Ordinal", "Value", "Updateable", "Annotated" };
                var cells = new JArray(CellEnts(cellset).Select(cell => new JArray(fields.Select(field => JToken.FromObject(cell[field])))));
                return StubResponse.Json(new JObject { ["value"] = new JArray(cellset.ID, cells) });
            }
            return StubResponse.Json(node.Shape(CellsetEnt(cellset)));
        }

        private Ent CellsetEnt(Cellset cellset)
        {
            return new Ent
            {
                ["ID"] = cellset.ID,
                ["Cube"] = (Func<object>)(() => CubeEnt(cellset.Query.Cube)),
                ["Axes"] = (Func<object>)(() => cellset.Query.Axes.Select(AxisEnt).ToList()),
                ["Cells"] = (Func<object>)(() => CellEnts(cellset)),
            };
        }

        private List<Ent> CellEnts(Cellset cellset)
        {
            var cube = cellset.Query.Cube;
            return cellset.Query.CellCoordinates().Select((coordinates, ordinal) =>
            {
                var picklist = coordinates.Select(x => x.Picklist).FirstOrDefault(x => x != null);
                var scripts = coordinates.Any(x => x.IsConsolidated) ? new List<string>() : cube.Drillthrough;
                return new Ent
                {
                    ["Ordinal"] = ordinal,
                    ["Value"] = cube.Value(coordinates, cellset.Sandbox),
                    ["Updateable"] = cube.IsUpdateable(coordinates) ? 0 : 1 << 28,
                    ["Annotated"] = IsAnnotated(cube, coordinates),
                    ["HasPicklist"] = picklist != null,
                    ["PicklistValues"] = picklist,
                    ["DrillthroughScripts"] = (Func<object>)(() => scripts.Select(x => new Ent { ["@odata.type"] = "#ibm.tm1.api.v1.DrillthroughScript", ["Name"] = x }).ToList()),
                };
            }).ToList();
        }

        // Writes one value into every cell of the body, each given as element binds, percent-encoded
        // or not.
        private void Update(CubeModel cube, JObject body)
        {
            foreach (var cell in (JArray)body["Cells"])
            {
                var elements = cube.DimensionModels.Select(x => (string)null).ToArray();
                foreach (var bind in cell["Tuple@odata.bind"])
                {
                    var path = Segment.Parse(Uri.UnescapeDataString((string)bind));
                    var dimension = _instance.Dimension(path[0].Key);
                    var index = cube.DimensionModels.IndexOf(dimension);
                    if (index < 0) throw new StubException(400, "Dimension '" + dimension.Name + "' is not in cube '" + cube.Name + "'");
                    elements[index] = dimension.Hierarchy(path[1].Key).Element(path[2].Key).Name;
                }
                if (elements.Contains(null)) throw new StubException(400, "The tuple does not name an element of every dimension of '" + cube.Name + "'");
                cube.Write(cube.Resolve(elements), (string)body["Value"], Sandbox);
            }
        }
    }

    public class Cellset
    {
        public string ID;
        public MdxQuery Query;
        public string Sandbox;

        public Cellset(string id, MdxQuery query, string sandbox)
        {
            ID = id;
            Query = query;
            Sandbox = sandbox;
        }
    }
}
