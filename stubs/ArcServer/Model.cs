/*
 * Stand-in for the Arc and TM1 servers: the in-memory model read from a JSON file. It holds Arc's
 * settings and, per TM1 instance, its users, dimensions, cubes and cell values. Names are matched
 * as TM1 matches them, ignoring case and spaces. Cell values are computed here: a consolidated
 * coordinate is the weighted sum of its components, and a sandbox keeps its own written values
 * over the base ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public class Model
    {
        public JObject Settings { get; set; }
        /// <summary>
        /// Pulse's server groups and their services, as _pulse/api/setting/ lists them.
        /// </summary>
        public JArray PulseSettings { get; set; } = new JArray();
        /// <summary>
        /// The MCP servers Arc offers: Name, DisplayName and the ApiKey a connect must give.
        /// </summary>
        public List<JObject> McpServers { get; set; } = new List<JObject>();
        public List<InstanceModel> Instances { get; set; } = new List<InstanceModel>();

        public static Model Load(string json)
        {
            var model = JsonConvert.DeserializeObject<Model>(json);
            foreach (var instance in model.Instances)
            {
                instance.Prepare();
            }
            return model;
        }

        public InstanceModel Instance(string name)
        {
            return Instances.FirstOrDefault(x => Names.Equal(x.Name, name));
        }
    }

    // TM1 names ignore case and spaces.
    public static class Names
    {
        public static bool Equal(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        public static T Find<T>(IEnumerable<T> items, Func<T, string> name, string wanted)
        {
            return items == null ? default(T) : items.FirstOrDefault(x => Equal(name(x), wanted));
        }
    }

    public class StubException : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public StubException(int status, string message, string code = null) : base(message)
        {
            Status = status;
            Code = code ?? status.ToString();
        }
    }

    public class InstanceModel
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string HostID { get; set; }
        public string ConnectionURL { get; set; }
        public string AdminHost { get; set; }
        public JObject Configuration { get; set; }
        public Dictionary<string, string> Users { get; set; } = new Dictionary<string, string>();
        public List<DimensionModel> Dimensions { get; set; } = new List<DimensionModel>();
        public List<CubeModel> Cubes { get; set; } = new List<CubeModel>();
        public List<ProcessModel> Processes { get; set; } = new List<ProcessModel>();
        public List<string> Sandboxes { get; set; } = new List<string>();
        public List<AnnotationModel> Annotations { get; set; } = new List<AnnotationModel>();
        /// <summary>
        /// Cubes registered as values of the }Cubes application-context facet; annotations need it.
        /// </summary>
        public List<string> AnnotationCubes { get; set; } = new List<string>();
        /// <summary>
        /// The Applications folder.
        /// </summary>
        public ContentModel Applications { get; set; } = new ContentModel { ID = "Applications", Name = "Applications" };

        /// <summary>
        /// Error log files written by processes that did not complete, by file name.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> ErrorLogs { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool IsV12 => new Version(ProductVersion).Major >= 12;

        public string ProductVersion => (string)Configuration?["ProductVersion"];

        internal void Prepare()
        {
            foreach (var dimension in Dimensions)
            {
                dimension.Prepare();
            }
            foreach (var cube in Cubes)
            {
                cube.Prepare(this);
            }
        }

        public DimensionModel Dimension(string name)
        {
            return Names.Find(Dimensions, x => x.Name, name) ?? throw new StubException(404, "Dimension '" + name + "' not found", "278");
        }

        public CubeModel Cube(string name)
        {
            return Names.Find(Cubes, x => x.Name, name) ?? throw new StubException(404, "Cube '" + name + "' not found", "278");
        }
    }

    /// <summary>
    /// A TI process run plainly: with Abort set it aborts and logs that text; else it writes Value
    /// into the cell of Cube at Elements. "{name}" in these texts stands for a parameter's value.
    /// </summary>
    public class ProcessModel
    {
        public string Name { get; set; }
        public List<JObject> Parameters { get; set; } = new List<JObject>();
        public string Abort { get; set; }
        public string Cube { get; set; }
        public List<string> Elements { get; set; } = new List<string>();
        public string Value { get; set; }
    }

    public class AnnotationModel
    {
        public string ID { get; set; }
        public string Cube { get; set; }
        /// <summary>
        /// The annotated cell's element names, in dimension order.
        /// </summary>
        public List<string> Elements { get; set; } = new List<string>();
        public string Comment { get; set; }
        public string Creator { get; set; }
        public string Created { get; set; }
        public string LastUpdatedBy { get; set; }
        public string LastUpdated { get; set; }
    }

    /// <summary>
    /// A folder (with Contents and PrivateContents) or, with Data set, a document.
    /// </summary>
    public class ContentModel
    {
        public string ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A document's bytes, base64 in the model file.
        /// </summary>
        public byte[] Data { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public List<ContentModel> Contents { get; set; } = new List<ContentModel>();
        public List<ContentModel> PrivateContents { get; set; } = new List<ContentModel>();

        public bool IsDocument => Data != null;
    }

    public class DimensionModel : HierarchyModel
    {
        /// <summary>
        /// Alternate hierarchies; the dimension's own elements form the hierarchy of its name.
        /// </summary>
        public List<HierarchyModel> Hierarchies { get; set; } = new List<HierarchyModel>();

        [JsonIgnore]
        public List<HierarchyModel> AllHierarchies { get; private set; }

        internal new void Prepare()
        {
            AllHierarchies = new List<HierarchyModel> { this };
            AllHierarchies.AddRange(Hierarchies);
            foreach (var hierarchy in AllHierarchies)
            {
                hierarchy.Dimension = this;
                hierarchy.Prepare();
            }
        }

        public HierarchyModel Hierarchy(string name)
        {
            return Names.Find(AllHierarchies, x => x.Name, name) ?? throw new StubException(404, "Hierarchy '" + name + "' not found in dimension '" + Name + "'", "278");
        }
    }

    public class HierarchyModel
    {
        public string Name { get; set; }
        public string DefaultMember { get; set; }
        public List<ElementModel> Elements { get; set; } = new List<ElementModel>();
        /// <summary>
        /// The attributes elements may carry: Name and Type (Numeric, String or Alias).
        /// </summary>
        public List<AttributeModel> ElementAttributes { get; set; } = new List<AttributeModel>();
        public List<SubsetModel> Subsets { get; set; } = new List<SubsetModel>();
        public List<SubsetModel> PrivateSubsets { get; set; } = new List<SubsetModel>();

        [JsonIgnore]
        public DimensionModel Dimension { get; internal set; }

        internal void Prepare()
        {
            for (var i = 0; i < Elements.Count; i++)
            {
                Elements[i].Index = i + 1;
                Elements[i].Parents = new List<ElementModel>();
            }
            foreach (var element in Elements)
            {
                foreach (var component in element.Components.Keys)
                {
                    Element(component).Parents.Add(element);
                }
            }
        }

        public ElementModel Find(string name)
        {
            return Names.Find(Elements, x => x.Name, name);
        }

        public ElementModel Element(string name)
        {
            return Find(name) ?? throw NotInCollection(name, "Element");
        }

        public ElementModel Default => Find(DefaultMember) ?? Elements.First();

        public static StubException NotInCollection(string name, string type)
        {
            return new StubException(404, "'" + name + "' can not be found in collection of type '" + type + "'.", "278");
        }

        public SubsetModel Subset(string name, bool isPrivate)
        {
            return Names.Find(isPrivate ? PrivateSubsets : Subsets, x => x.Name, name) ?? throw NotInCollection(name, "Subset");
        }

        public IEnumerable<ElementModel> ComponentsOf(ElementModel element)
        {
            return element.Components.Keys.Select(Element);
        }

        public int Level(ElementModel element)
        {
            return element.Components.Count == 0 ? 0 : 1 + ComponentsOf(element).Max(Level);
        }

        public int Levels => Elements.Max(Level) + 1;
    }

    public class ElementModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Numeric, String or Consolidated; an element with components is consolidated.
        /// </summary>
        public string Type { get; set; } = "Numeric";
        public Dictionary<string, double> Components { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, JToken> Attributes { get; set; } = new Dictionary<string, JToken>();
        /// <summary>
        /// Attribute values per locale, such as "de".
        /// </summary>
        public Dictionary<string, Dictionary<string, JToken>> LocalizedAttributes { get; set; } = new Dictionary<string, Dictionary<string, JToken>>();

        [JsonIgnore]
        public int Index { get; internal set; }
        [JsonIgnore]
        public List<ElementModel> Parents { get; internal set; }

        public bool IsConsolidated => Components.Count > 0;
        public bool IsString => Type == "String";

        /// <summary>
        /// The values of a "Picklist" attribute written as TM1 does: "static:a:b".
        /// </summary>
        public string[] Picklist
        {
            get
            {
                JToken value;
                if (!Attributes.TryGetValue("Picklist", out value)) return null;
                var text = (string)value;
                return text.StartsWith("static:") ? text.Substring(7).Split(':') : null;
            }
        }
    }

    public class AttributeModel
    {
        public string Name { get; set; }
        public string Type { get; set; } = "String";
    }

    public class SubsetModel
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        /// <summary>
        /// An MDX set expression for a dynamic subset; null for a static one.
        /// </summary>
        public string Expression { get; set; }
        public List<string> Elements { get; set; } = new List<string>();
    }

    /// <summary>
    /// An MDX view when MDX is set; else a native view whose axes name public subsets.
    /// </summary>
    public class ViewModel
    {
        public string Name { get; set; }
        public string MDX { get; set; }
        public JObject Meta { get; set; }
        public List<ViewAxisModel> Columns { get; set; } = new List<ViewAxisModel>();
        public List<ViewAxisModel> Rows { get; set; } = new List<ViewAxisModel>();
        public List<ViewAxisModel> Titles { get; set; } = new List<ViewAxisModel>();
    }

    public class ViewAxisModel
    {
        public string Dimension { get; set; }
        public string Subset { get; set; }
        public string Selected { get; set; }
    }

    public class CubeModel
    {
        public string Name { get; set; }
        public List<string> Dimensions { get; set; } = new List<string>();
        /// <summary>
        /// Leaf cell values keyed by their element names joined with '|', in dimension order.
        /// </summary>
        public Dictionary<string, JToken> Cells { get; set; } = new Dictionary<string, JToken>();
        /// <summary>
        /// Leaf cells, keyed as Cells, that no one may write.
        /// </summary>
        public List<string> ReadOnly { get; set; } = new List<string>();
        /// <summary>
        /// Drill-through script names offered on every leaf cell.
        /// </summary>
        public List<string> Drillthrough { get; set; } = new List<string>();
        public List<ViewModel> Views { get; set; } = new List<ViewModel>();
        public List<ViewModel> PrivateViews { get; set; } = new List<ViewModel>();

        [JsonIgnore]
        public List<DimensionModel> DimensionModels { get; private set; }
        [JsonIgnore]
        public DateTime LastDataUpdate { get; set; } = DateTime.UtcNow;
        [JsonIgnore]
        public DateTime LastSchemaUpdate { get; set; } = DateTime.UtcNow;

        // Base values under "", each sandbox's own values under its name.
        private readonly Dictionary<string, Dictionary<string, JToken>> _layers = new Dictionary<string, Dictionary<string, JToken>>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _readOnly;

        internal void Prepare(InstanceModel instance)
        {
            DimensionModels = Dimensions.Select(instance.Dimension).ToList();
            _layers[""] = Cells.ToDictionary(x => Key(x.Key.Split('|')), x => x.Value);
            _readOnly = new HashSet<string>(ReadOnly.Select(x => Key(x.Split('|'))));
        }

        /// <summary>
        /// Elements in dimension order, checked against each dimension's own hierarchy.
        /// </summary>
        public ElementModel[] Resolve(IList<string> elements)
        {
            if (elements.Count != DimensionModels.Count)
            {
                throw new StubException(400, "Cube '" + Name + "' has " + DimensionModels.Count + " dimensions, " + elements.Count + " elements given");
            }
            return elements.Select((x, i) => DimensionModels[i].Element(x)).ToArray();
        }

        private string Key(IList<string> elements)
        {
            return string.Join("|", Resolve(elements).Select(x => x.Name));
        }

        public JToken Value(ElementModel[] coordinates, string sandbox)
        {
            for (var i = 0; i < coordinates.Length; i++)
            {
                if (coordinates[i].IsConsolidated)
                {
                    var sum = 0d;
                    foreach (var component in coordinates[i].Components)
                    {
                        var leaf = (ElementModel[])coordinates.Clone();
                        leaf[i] = DimensionModels[i].Element(component.Key);
                        var value = Value(leaf, sandbox);
                        sum += component.Value * (value.Type == JTokenType.String ? 0 : (double)value);
                    }
                    return sum;
                }
            }

            var key = string.Join("|", coordinates.Select(x => x.Name));
            JToken stored;
            if (!string.IsNullOrEmpty(sandbox) && Layer(sandbox).TryGetValue(key, out stored)) return stored;
            if (_layers[""].TryGetValue(key, out stored)) return stored;
            return IsStringCell(coordinates) ? (JToken)"" : 0d;
        }

        // As in TM1, the element of the last dimension decides whether a cell holds text.
        public bool IsStringCell(ElementModel[] coordinates)
        {
            return coordinates[coordinates.Length - 1].IsString;
        }

        public bool IsUpdateable(ElementModel[] coordinates)
        {
            return !coordinates.Any(x => x.IsConsolidated) && !_readOnly.Contains(string.Join("|", coordinates.Select(x => x.Name)));
        }

        public void Write(ElementModel[] coordinates, string text, string sandbox)
        {
            if (!IsUpdateable(coordinates))
            {
                throw new StubException(400, "Cell " + string.Join(",", coordinates.Select(x => x.Name)) + " of cube '" + Name + "' is not updateable", "287");
            }

            JToken value = text;
            if (!IsStringCell(coordinates))
            {
                double number;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    throw new StubException(400, "'" + text + "' is not a number", "2");
                }
                value = number;
            }

            Layer(sandbox ?? "")[string.Join("|", coordinates.Select(x => x.Name))] = value;
            LastDataUpdate = DateTime.UtcNow;
        }

        // Applies a sandbox's values over the target layer ("" for base) and empties the sandbox.
        public void Merge(string sandbox, string target)
        {
            foreach (var value in Layer(sandbox))
            {
                Layer(target)[value.Key] = value.Value;
            }
            Layer(sandbox).Clear();
            LastDataUpdate = DateTime.UtcNow;
        }

        public Dictionary<string, JToken> Layer(string sandbox)
        {
            Dictionary<string, JToken> layer;
            if (!_layers.TryGetValue(sandbox, out layer))
            {
                layer = new Dictionary<string, JToken>();
                _layers[sandbox] = layer;
            }
            return layer;
        }
    }
}
