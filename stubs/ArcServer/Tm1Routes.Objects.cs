/*
 * Stand-in for the Arc and TM1 servers: processes, sandboxes, annotations and application
 * documents. Their changes live in memory and later answers reflect them.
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
        private StubResponse Objects(string route)
        {
            switch (route)
            {
                case "GET Processes":
                    return List(_instance.Processes.Select(ProcessEnt));
                case "GET Processes()":
                    return One(ProcessEnt(FindProcess()));
                case "POST Processes()/tm1.ExecuteWithReturn":
                    return One(Execute(FindProcess()));
                case "GET ErrorLogFiles()/Content":
                    string log;
                    if (!_instance.ErrorLogs.TryGetValue(Key(0), out log)) throw HierarchyModel.NotInCollection(Key(0), "ErrorLogFile");
                    return StubResponse.Plain(log);

                case "GET Sandboxes":
                    // IsLoaded, IsActive, IsQueued and IncludeInSandboxDimension are fixed here
                    // for every sandbox, whereas TM1 reports each sandbox's own state.
                    return List(_instance.Sandboxes.Select(x => new Ent { ["Name"] = x, ["IsLoaded"] = true, ["IsActive"] = false, ["IsQueued"] = false, ["IncludeInSandboxDimension"] = true }));
                case "POST Sandboxes":
                    var name = (string)_request.Json["Name"];
                    if (string.IsNullOrWhiteSpace(name)) throw new StubException(400, "A sandbox needs a name");
                    if (_instance.Sandboxes.Any(x => Names.Equal(x, name))) throw new StubException(400, "Sandbox '" + name + "' already exists");
                    _instance.Sandboxes.Add(name);
                    return StubResponse.Empty(201);
                case "DELETE Sandboxes()":
                    _instance.Sandboxes.Remove(FindSandbox(Key(0)));
                    foreach (var cube in _instance.Cubes) cube.Layer(Key(0)).Clear();
                    return StubResponse.Empty();
                case "POST Sandboxes()/tm1.Merge":
                    var target = Segment.Parse(Uri.UnescapeDataString((string)_request.Json["Target@odata.bind"]))[0].Key;
                    MergeSandbox(Key(0), target == "[Base]" ? "" : FindSandbox(target));
                    return StubResponse.Empty();
                case "POST Sandboxes()/tm1.DiscardChanges":
                    foreach (var cube in _instance.Cubes) cube.Layer(FindSandbox(Key(0))).Clear();
                    return StubResponse.Empty();
                case "POST Sandboxes()/tm1.Publish":
                    MergeSandbox(Key(0), "");
                    return StubResponse.Empty();

                case "GET Cubes()/Annotations":
                    var annotationCube = _instance.Cube(Key(0));
                    return List(_instance.Annotations.Where(x => Names.Equal(x.Cube, annotationCube.Name)).Select(AnnotationEnt));
                case "POST Annotations":
                    return One(AnnotationEnt(CreateAnnotation(_request.Json)));
                case "PATCH Annotations()":
                    var annotation = FindAnnotation(Key(0));
                    annotation.Comment = (string)_request.Json["commentValue"];
                    annotation.LastUpdatedBy = _session.User;
                    annotation.LastUpdated = DateTime.UtcNow.ToString("s") + "Z";
                    return One(AnnotationEnt(annotation));
                case "DELETE Annotations()":
                    _instance.Annotations.Remove(FindAnnotation(Key(0)));
                    return StubResponse.Empty();
                case "POST ApplicationContextFacets()/Values":
                    var facetCube = _instance.Cube((string)_request.Json["Value"]).Name;
                    if (Key(0) != "}Cubes") throw new StubException(404, "Facet '" + Key(0) + "' not found");
                    if (!_instance.AnnotationCubes.Contains(facetCube)) _instance.AnnotationCubes.Add(facetCube);
                    return StubResponse.Empty(201);
            }
            if (_segments[0].Name == "Contents")
            {
                return Applications();
            }
            return null;
        }

        private ProcessModel FindProcess()
        {
            return Names.Find(_instance.Processes, x => x.Name, Key(0)) ?? throw HierarchyModel.NotInCollection(Key(0), "Process");
        }

        private string FindSandbox(string name)
        {
            return _instance.Sandboxes.FirstOrDefault(x => Names.Equal(x, name)) ?? throw HierarchyModel.NotInCollection(name, "Sandbox");
        }

        private void MergeSandbox(string source, string target)
        {
            foreach (var cube in _instance.Cubes) cube.Merge(FindSandbox(source), target);
        }

        private AnnotationModel FindAnnotation(string id)
        {
            return _instance.Annotations.FirstOrDefault(x => x.ID == id) ?? throw HierarchyModel.NotInCollection(id, "Annotation");
        }

        private static Ent ProcessEnt(ProcessModel process)
        {
            return new Ent { ["Name"] = process.Name, ["Parameters"] = new JArray(process.Parameters) };
        }

        /// <summary>
        /// Runs the process with the request's parameter values over its defaults.
        /// </summary>
        private Ent Execute(ProcessModel process)
        {
            var values = process.Parameters.ToDictionary(x => (string)x["Name"], x => (string)x["Value"], StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in _request.Json["Parameters"] as JArray ?? new JArray())
            {
                values[(string)parameter["Name"]] = (string)parameter["Value"];
            }
            Func<string, string> fill = text => Regex.Replace(text ?? "", @"\{(\w+)\}", m => values.ContainsKey(m.Groups[1].Value) ? values[m.Groups[1].Value] : m.Value);

            string error = null;
            // Unlike TM1, which runs the process's TurboIntegrator procedures, this stub does one
            // of two things. It aborts with the process's Abort text, or it writes the Value to
            // the one cell named by Elements. Before use, {Name} placeholders in all three are
            // filled from the parameters. A StubException from that write also counts as an abort.
            if (process.Abort != null)
            {
                error = fill(process.Abort);
            }
            else
            {
                try
                {
                    var cube = _instance.Cube(process.Cube);
                    cube.Write(cube.Resolve(process.Elements.Select(fill).ToList()), fill(process.Value), null);
                }
                catch (StubException ex)
                {
                    error = ex.Message;
                }
            }

            Ent logFile = null;
            if (error != null)
            {
                var fileName = "TM1ProcessError_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + process.Name + ".log";
                _instance.ErrorLogs[fileName] = "Error: Prolog procedure line (1): " + error + "\r\n";
                logFile = new Ent { ["Filename"] = fileName };
            }
            return new Ent
            {
                ["ProcessExecuteStatusCode"] = error == null ? "CompletedSuccessfully" : "Aborted",
                ["ErrorLogFile"] = (Func<object>)(() => logFile),
            };
        }

        private Ent AnnotationEnt(AnnotationModel annotation)
        {
            return new Ent
            {
                ["ID"] = annotation.ID,
                ["Text"] = annotation.Comment,
                ["Creator"] = annotation.Creator,
                ["Created"] = annotation.Created,
                ["LastUpdatedBy"] = annotation.LastUpdatedBy,
                ["LastUpdated"] = annotation.LastUpdated,
                ["commentLocation"] = string.Join(",", annotation.Elements),
                ["commentType"] = "ANNOTATION",
                ["commentValue"] = annotation.Comment,
                ["objectName"] = annotation.Cube,
                ["DimensionalContext"] = (Func<object>)(() => annotation.Elements.Select(x => new Ent { ["Name"] = x }).ToList()),
            };
        }

        /// <summary>
        /// The cube must first be a value of the }Cubes facet; otherwise TM1 answers 404.
        /// </summary>
        private AnnotationModel CreateAnnotation(JObject body)
        {
            var context = Segment.Parse(((string)body["ApplicationContext@odata.bind"][0]).Replace(" / ", "/"));
            var cube = _instance.Cube(context[1].Key);
            if (!_instance.AnnotationCubes.Contains(cube.Name))
            {
                throw HierarchyModel.NotInCollection(cube.Name, "ApplicationContextFacetValue");
            }

            var elements = cube.DimensionModels.Select(x => (string)null).ToArray();
            foreach (var bind in body["DimensionalContext@odata.bind"])
            {
                var path = Segment.Parse(Uri.UnescapeDataString((string)bind));
                var dimension = _instance.Dimension(path[0].Key);
                elements[cube.DimensionModels.IndexOf(dimension)] = dimension.Hierarchy(path[1].Key).Element(path[2].Key).Name;
            }

            var annotation = new AnnotationModel
            {
                ID = _server.NewId("annotation"),
                Cube = cube.Name,
                Elements = cube.Resolve(elements).Select(x => x.Name).ToList(),
                Comment = (string)body["commentValue"],
                Creator = _session.User,
                Created = DateTime.UtcNow.ToString("s") + "Z",
            };
            _instance.Annotations.Add(annotation);
            return annotation;
        }

        private bool IsAnnotated(CubeModel cube, ElementModel[] coordinates)
        {
            return _instance.Annotations.Any(x => Names.Equal(x.Cube, cube.Name) && x.Elements.SequenceEqual(coordinates.Select(c => c.Name), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Contents('Applications')/Contents('a')/PrivateContents('b')..., then nothing, Document,
        /// Document/Content, or a Contents collection to create a document in.
        /// </summary>
        private StubResponse Applications()
        {
            var root = new ContentModel { Contents = new List<ContentModel> { _instance.Applications } };
            ContentModel parent = null;
            var item = root;
            var i = 0;
            for (; i < _segments.Count && _segments[i].Key != null; i++)
            {
                var list = _segments[i].Name == "PrivateContents" ? item.PrivateContents : item.Contents;
                parent = item;
                item = list.FirstOrDefault(x => string.Equals(x.ID, _segments[i].Key, StringComparison.OrdinalIgnoreCase))
                    ?? throw HierarchyModel.NotInCollection(_segments[i].Key, "Content");
            }
            var rest = _request.Method + " " + string.Join("/", _segments.Skip(i).Select(x => x.Name));

            switch (rest)
            {
                case "GET ":
                    return One(ContentEnt(item));
                case "GET Document":
                    return One(DocumentEnt(item));
                case "GET Document/Content":
                    return new StubResponse { ContentType = "application/octet-stream", Body = item.Data };
                case "PATCH Document/Content":
                    item.Data = _request.Body;
                    item.LastUpdated = DateTime.UtcNow;
                    return StubResponse.Empty();
                case "POST ":
                    item.Name = (string)_request.Json["Name"];
                    if (item.IsDocument && !_instance.IsV12) item.ID = item.Name.EndsWith(".blob") ? item.Name : item.Name + ".blob";
                    else item.ID = item.Name;
                    return One(ContentEnt(item));
                case "DELETE ":
                    if (!parent.Contents.Remove(item)) parent.PrivateContents.Remove(item);
                    return StubResponse.Empty();
                case "POST Contents":
                case "POST PrivateContents":
                    var body = _request.Json;
                    var id = (string)body["ID"];
                    // Before 12 a document is stored as a blob, and its ID says so.
                    if (!_instance.IsV12 && !id.EndsWith(".blob")) throw new StubException(400, "Document ID '" + id + "' must end in .blob");
                    var document = new ContentModel { ID = id, Name = (string)body["Name"], Data = new byte[0] };
                    (rest == "POST Contents" ? item.Contents : item.PrivateContents).Add(document);
                    return StubResponse.Json(new JObject { ["ID"] = document.ID }, 201);
            }
            throw new StubException(404, "Resource not found for " + rest);
        }

        private Ent ContentEnt(ContentModel content)
        {
            return new Ent
            {
                ["@odata.type"] = content.IsDocument ? "#ibm.tm1.api.v1.Document" : "#ibm.tm1.api.v1.Folder",
                ["ID"] = content.ID,
                ["Name"] = content.Name,
                ["Document"] = (Func<object>)(() => content.IsDocument ? DocumentEnt(content) : null),
                ["Contents"] = (Func<object>)(() => content.Contents.Select(ContentEnt).ToList()),
                ["PrivateContents"] = (Func<object>)(() => content.PrivateContents.Select(ContentEnt).ToList()),
            };
        }

        private static Ent DocumentEnt(ContentModel content)
        {
            return new Ent { ["@odata.type"] = "#ibm.tm1.api.v1.Document", ["ID"] = content.ID, ["Name"] = content.Name, ["LastUpdated"] = content.LastUpdated };
        }
    }
}
