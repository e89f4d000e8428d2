/*
 * Stand-in for the Arc and TM1 servers: the routes below Dimensions('d')/Hierarchies('h'), and a
 * cube's views. Counts answer as text/plain; an element missing from a collection answers TM1's
 * "can not be found in collection of type 'Element'".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public partial class Tm1Routes
    {
        // rest is the route after "Dimensions()/Hierarchies()"; subset collections come as "Subsets".
        private StubResponse Hierarchy(string rest)
        {
            var hierarchy = _instance.Dimension(Key(0)).Hierarchy(Key(1));
            var isPrivate = _segments.Count > 2 && _segments[2].Name == "PrivateSubsets";
            Func<ElementModel> element = () => hierarchy.Element(Key(2));
            Func<SubsetModel> subset = () => hierarchy.Subset(Key(2), isPrivate);
            Func<IEnumerable<ElementModel>, List<Ent>> ents = items => items.Select(x => ElementEnt(hierarchy, x)).ToList();

            switch (_request.Method + " " + rest)
            {
                case "GET ":
                    return One(HierarchyEnt(hierarchy));
                case "GET /Elements":
                    return List(ents(hierarchy.Elements));
                case "GET /Elements()":
                    return One(ElementEnt(hierarchy, element()));
                case "GET /Elements()/Attributes":
                    return StubResponse.Json(JObject.FromObject(element().Attributes));
                case "GET /Elements()/Components":
                    return List(ents(hierarchy.ComponentsOf(element())));
                case "GET /Elements()/Components/$count":
                    return StubResponse.Plain(element().Components.Count.ToString());
                case "GET /Elements()/Components()":
                    var component = hierarchy.ComponentsOf(element()).FirstOrDefault(x => Names.Equal(x.Name, Key(3)));
                    return One(ElementEnt(hierarchy, component ?? throw HierarchyModel.NotInCollection(Key(3), "Element")));
                case "GET /Elements()/Parents":
                    return List(ents(element().Parents));
                case "GET /Elements()/Parents/$count":
                    return StubResponse.Plain(element().Parents.Count.ToString());
                case "GET /Elements()/Level/$value":
                    return StubResponse.Plain(hierarchy.Level(element()).ToString());
                case "GET /Cardinality/$value":
                    return StubResponse.Plain(hierarchy.Elements.Count.ToString());
                case "GET /Levels/$count":
                    return StubResponse.Plain(hierarchy.Levels.ToString());
                case "GET /Edges()":
                    var parent = hierarchy.Element(_segments[2].Argument("ParentName"));
                    var child = hierarchy.Element(_segments[2].Argument("ComponentName"));
                    double weight;
                    if (!parent.Components.TryGetValue(child.Name, out weight)) throw HierarchyModel.NotInCollection(child.Name, "Edge");
                    return One(new Ent { ["ParentName"] = parent.Name, ["ComponentName"] = child.Name, ["Weight"] = weight });
                case "GET /ElementAttributes":
                    return List((List<Ent>)((Func<object>)HierarchyEnt(hierarchy)["ElementAttributes"])());
                case "GET /DefaultMember":
                    return One(MemberEnt(new MemberRef { Hierarchy = hierarchy, Element = hierarchy.Default }));
                case "GET /Subsets":
                    return List((isPrivate ? hierarchy.PrivateSubsets : hierarchy.Subsets).Select(x => SubsetEnt(hierarchy, x)));
                case "GET /Subsets()":
                    return One(SubsetEnt(hierarchy, subset()));
                case "GET /Subsets()/Elements":
                    return List(ents(SubsetElements(hierarchy, subset())));
                case "GET /Subsets()/Elements/$count":
                    return StubResponse.Plain(SubsetElements(hierarchy, subset()).Count().ToString());
                case "GET /Subsets()/Elements()":
                    var member = SubsetElements(hierarchy, subset()).FirstOrDefault(x => Names.Equal(x.Name, Key(3)));
                    return One(ElementEnt(hierarchy, member ?? throw HierarchyModel.NotInCollection(Key(3), "Element")));
                case "POST /tm1.CreateSessionSubset":
                    var definition = (JObject)_request.Json["Subset"];
                    return One(SubsetEnt(hierarchy, new SubsetModel { Name = (string)definition["Name"], Expression = (string)definition["Expression"] }));
            }
            throw new StubException(404, "Resource not found for " + _request.Method + " " + rest);
        }

        private StubResponse Views(CubeModel cube, bool isPrivate, string name)
        {
            var views = isPrivate ? cube.PrivateViews : cube.Views;
            if (name == null) return List(views.Select(x => ViewEnt(cube, x)));
            return One(ViewEnt(cube, Names.Find(views, x => x.Name, name) ?? throw HierarchyModel.NotInCollection(name, "View")));
        }

        private Ent ViewEnt(CubeModel cube, ViewModel view)
        {
            if (view.MDX != null)
            {
                return new Ent { ["@odata.type"] = "#ibm.tm1.api.v1.MDXView", ["Name"] = view.Name, ["MDX"] = view.MDX, ["Meta"] = view.Meta };
            }

            Func<List<ViewAxisModel>, Func<object>> axis = axes => () => axes.Select(x =>
            {
                var hierarchy = _instance.Dimension(x.Dimension);
                return new Ent
                {
                    ["Subset"] = (Func<object>)(() => SubsetEnt(hierarchy, hierarchy.Subset(x.Subset, false))),
                    ["Selected"] = (Func<object>)(() => x.Selected == null ? null : ElementEnt(hierarchy, hierarchy.Element(x.Selected))),
                };
            }).ToList();

            // SuppressEmptyColumns and SuppressEmptyRows are fixed at false here, where a real TM1
            // server reports each native view's own suppression settings.
            return new Ent
            {
                ["@odata.type"] = "#ibm.tm1.api.v1.NativeView",
                ["Name"] = view.Name,
                ["SuppressEmptyColumns"] = false,
                ["SuppressEmptyRows"] = false,
                ["Columns"] = axis(view.Columns),
                ["Rows"] = axis(view.Rows),
                ["Titles"] = axis(view.Titles),
            };
        }
    }
}
