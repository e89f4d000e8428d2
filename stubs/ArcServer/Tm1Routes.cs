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
                return _request.Query.TryGetValue("!sandbox", out sandbox) ? sandbox : null;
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

            switch (route)
            {
                case "GET Configuration":
                    return StubResponse.Json(QueryNode.FromQuery(_request.Query).Shape(ToEnt(_instance.Configuration)));
                case "GET Cubes":
                    return List(_instance.Cubes.Select(CubeEnt));
                case "GET Cubes()":
                    return One(CubeEnt(_instance.Cube(Key(0))));
                case "POST ActiveSession/tm1.Close":
                    _server.EndSession(_session);
                    return StubResponse.Empty();
                case "GET ActiveUser":
                    return One(new Ent { ["Name"] = _session.User, ["FriendlyName"] = _session.User, ["Type"] = "User", ["IsActive"] = true, ["Enabled"] = true });
                case "POST ExecuteMDX":
                    return ExecuteMdx();
                case "DELETE Cellsets()":
                    if (!_server.Cellsets.Remove(Key(0))) throw new StubException(404, "Cellset '" + Key(0) + "' not found");
                    return StubResponse.Empty();
                case "POST Cubes()/tm1.Update":
                    Update(_instance.Cube(Key(0)), _request.Json);
                    return StubResponse.Empty();
                case "POST Update":
                    var body = _request.Json;
                    Update(_instance.Cube(Segment.Parse((string)body["Cube@odata.bind"])[0].Key), body);
                    return StubResponse.Empty();
            }
            throw new StubException(404, "Resource '" + resource + "' not found for " + _request.Method);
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
            };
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
                ["Cells"] = (Func<object>)(() => CellEnts(cellset)),
            };
        }

        private List<Ent> CellEnts(Cellset cellset)
        {
            var cube = cellset.Query.Cube;
            return cellset.Query.CellCoordinates().Select((coordinates, ordinal) => new Ent
            {
                ["Ordinal"] = ordinal,
                ["Value"] = cube.Value(coordinates, cellset.Sandbox),
                ["Updateable"] = cube.IsUpdateable(coordinates) ? 0 : 1 << 28,
                ["Annotated"] = false,
            }).ToList();
        }

        // Writes one value into every cell of the body, each given as element binds.
        private void Update(CubeModel cube, JObject body)
        {
            foreach (var cell in (JArray)body["Cells"])
            {
                var elements = cube.DimensionModels.Select(x => (string)null).ToArray();
                foreach (var bind in cell["Tuple@odata.bind"])
                {
                    var path = Segment.Parse((string)bind);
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
