/*
 * Stand-in for the Arc and TM1 servers: the HTTP side. An HttpListener on localhost hands each
 * request, as a StubRequest, to one handler under a lock: Arc's _api routes, or the TM1 routes of
 * the instance named by the first path segment. TM1 requests need the session cookie that a login
 * set, or a Bearer token the stand-in issued. $batch entries and respond-async requests go through
 * the same handler. Errors answer TM1's {"error":{"code","message"}}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public class StubRequest
    {
        public string Method;
        /// <summary>
        /// The path without the leading '/', percent-decoded.
        /// </summary>
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        public byte[] Body = new byte[0];

        public string Text => Encoding.UTF8.GetString(Body);

        public JObject Json => Body.Length == 0 ? new JObject() : JObject.Parse(Text);

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Splits "path?query" and decodes both; values may arrive encoded or as typed.
        /// </summary>
        public void SetUrl(string url)
        {
            var question = url.IndexOf('?');
            Path = Uri.UnescapeDataString((question < 0 ? url : url.Substring(0, question)).TrimStart('/'));
            Query.Clear();
            if (question < 0) return;
            foreach (var pair in url.Substring(question + 1).Split('&'))
            {
                var eq = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                Query[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
        }
    }

    public class StubResponse
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public List<string> SetCookies = new List<string>();

        public string Text => Encoding.UTF8.GetString(Body);

        public static StubResponse Json(JToken json, int status = 200)
        {
            return new StubResponse { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }

        public static StubResponse Plain(string text)
        {
            return new StubResponse { ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        public static StubResponse Empty(int status = 204)
        {
            return new StubResponse { Status = status };
        }

        public static StubResponse Error(int status, string code, string message)
        {
            return Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);
        }
    }

    public class Session
    {
        public InstanceModel Instance;
        public string User;
    }

    public class StubServer : IDisposable
    {
        public const string SessionCookie = "TM1SessionId";
        private const int MaxBodyBytes = 64 * 1024 * 1024;

        private readonly object _lock = new object();
        private readonly Model _model;
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, StubResponse> _asyncResults = new Dictionary<string, StubResponse>();
        private HttpListener _listener;

        /// <summary>
        /// Cellsets kept until deleted.
        /// </summary>
        public Dictionary<string, Cellset> Cellsets { get; } = new Dictionary<string, Cellset>();

        /// <summary>
        /// MCP sessions by bearer token, with the servers each has connected.
        /// </summary>
        public Dictionary<string, HashSet<string>> McpSessions { get; } = new Dictionary<string, HashSet<string>>();
        private int _counter;

        public StubServer(Model model)
        {
            _model = model;
        }

        public Model Model => _model;

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = "http://localhost:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        private async Task Listen()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                var _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                var request = new StubRequest { Method = context.Request.HttpMethod };
                request.SetUrl(context.Request.RawUrl);
                foreach (string name in context.Request.Headers)
                {
                    request.Headers[name] = context.Request.Headers[name];
                }
                foreach (Cookie cookie in context.Request.Cookies)
                {
                    request.Cookies[cookie.Name] = cookie.Value;
                }
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    if (body.Length > MaxBodyBytes) throw new StubException(413, "Request body too large");
                    request.Body = body.ToArray();
                }

                StubResponse response;
                lock (_lock)
                {
                    response = Handle(request);
                }

                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    context.Response.AddHeader(header.Key, header.Value);
                }
                foreach (var cookie in response.SetCookies)
                {
                    context.Response.AppendHeader("Set-Cookie", cookie);
                }
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        /// <summary>
        /// Answers one request; errors become TM1-style error bodies.
        /// </summary>
        public StubResponse Handle(StubRequest request)
        {
            try
            {
                if (request.Path.StartsWith("_api/") || request.Path.StartsWith("_pulse/") || request.Path.StartsWith("clientlog/"))
                {
                    return ArcRoutes.Handle(this, request);
                }

                var slash = request.Path.IndexOf('/');
                var instance = _model.Instance(slash < 0 ? request.Path : request.Path.Substring(0, slash));
                if (instance == null)
                {
                    throw new StubException(404, "No TM1 server at '" + request.Path + "'");
                }
                var resource = slash < 0 ? "" : request.Path.Substring(slash + 1);

                var login = Login(instance, request, resource);
                if (login != null) return login;

                var session = SessionOf(instance, request);
                if (session == null)
                {
                    var unauthorized = StubResponse.Error(401, "401", "Not logged in");
                    unauthorized.Headers["TM1-Authenticate"] = "Basic realm=\"TM1\"";
                    return unauthorized;
                }

                if (request.Header("Prefer") == "respond-async")
                {
                    // A real TM1 server answers a respond-async request with 202 at once and runs
                    // the work in the background, but here Tm1 runs the request to completion
                    // first and Accept only stores its answer, so the 202 comes after the work is
                    // done and the first poll of the _async link already finds the stored result.
                    return Accept(Tm1(session, request, resource), instance);
                }
                return Tm1(session, request, resource);
            }
            catch (StubException ex)
            {
                return StubResponse.Error(ex.Status, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                return StubResponse.Error(500, "500", ex.Message);
            }
        }

        private StubResponse Tm1(Session session, StubRequest request, string resource)
        {
            var async = Tm1Routes.AsyncId(resource);
            if (async != null)
            {
                StubResponse stored;
                if (!_asyncResults.TryGetValue(async, out stored)) throw new StubException(404, "No async job '" + async + "'");
                _asyncResults.Remove(async);
                return stored;
            }
            if (resource == "$batch")
            {
                return Batch(session, request);
            }
            return new Tm1Routes(this, session, request).Handle(resource);
        }

        // Runs the request now and keeps its answer for the _async link polled next.
        private StubResponse Accept(StubResponse result, InstanceModel instance)
        {
            var id = NewId("async");
            _asyncResults[id] = result;
            var accepted = StubResponse.Empty(202);
            accepted.Headers["Location"] = Url + "/" + Uri.EscapeDataString(instance.Name) + "/api/v1/_async('" + id + "')";
            return accepted;
        }

        /// <summary>
        /// GET Configuration with an Authorization header is a login: Basic credentials are checked
        /// against the model's users, and a Bearer token must be one this server issued.
        /// </summary>
        private StubResponse Login(InstanceModel instance, StubRequest request, string resource)
        {
            var authorization = request.Header("Authorization");
            if (request.Method != "GET" || resource != "Configuration" || authorization == null || authorization.StartsWith("Bearer "))
            {
                return null;
            }

            string user = null;
            if (authorization.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
                string password;
                if (pair.Length == 2 && instance.Users.TryGetValue(pair[0], out password) && password == pair[1])
                {
                    user = pair[0];
                }
            }
            if (user == null)
            {
                var unauthorized = StubResponse.Error(401, "401", "Invalid credentials");
                unauthorized.Headers["TM1-Authenticate"] = "Basic realm=\"TM1\"";
                return unauthorized;
            }

            var token = NewId("session");
            _sessions[token] = new Session { Instance = instance, User = user };
            var response = StubResponse.Json(instance.Configuration);
            response.SetCookies.Add(SessionCookie + "=" + token + "; Path=/");
            return response;
        }

        private Session SessionOf(InstanceModel instance, StubRequest request)
        {
            string token;
            var authorization = request.Header("Authorization");
            if (authorization != null && authorization.StartsWith("Bearer ")) token = authorization.Substring(7);
            else if (!request.Cookies.TryGetValue(SessionCookie, out token)) return null;

            Session session;
            return _sessions.TryGetValue(token, out session) && session.Instance == instance ? session : null;
        }

        /// <summary>
        /// A token for the user, usable as a Bearer value on this instance.
        /// </summary>
        public string IssueToken(InstanceModel instance, string user)
        {
            var token = NewId("token");
            _sessions[token] = new Session { Instance = instance, User = user };
            return token;
        }

        public void EndSession(Session session)
        {
            foreach (var key in _sessions.Where(x => x.Value == session).Select(x => x.Key).ToList())
            {
                _sessions.Remove(key);
            }
        }

        /// <summary>
        /// Answers each entry through the TM1 routes, in order. URLs are relative to the instance
        /// and may start with /api/v1/; bodies may be objects or JSON text.
        /// </summary>
        private StubResponse Batch(Session session, StubRequest request)
        {
            var responses = new JArray();
            foreach (JObject entry in (JArray)request.Json["requests"])
            {
                StubResponse answer;
                var url = (string)entry["url"];
                if (url.StartsWith("/api/v1/") && new Version(session.Instance.ProductVersion) >= new Version("12.2"))
                {
                    // From 12.2 on the service has no /api/v1/ root inside a batch.
                    answer = StubResponse.Error(404, "404", "No resource '" + url + "'");
                }
                else
                {
                    if (url.StartsWith("/api/v1/")) url = url.Substring(8);
                    var inner = new StubRequest { Method = (string)entry["method"] };
                    inner.SetUrl(url);
                    inner.Cookies = request.Cookies;
                    foreach (var header in (JObject)entry["headers"] ?? new JObject())
                    {
                        inner.Headers[header.Key] = (string)header.Value;
                    }
                    var body = entry["body"];
                    if (body != null && body.Type != JTokenType.Null)
                    {
                        inner.Body = Encoding.UTF8.GetBytes(body.Type == JTokenType.String ? (string)body : body.ToString(Formatting.None));
                    }

                    try
                    {
                        answer = new Tm1Routes(this, session, inner).Handle(inner.Path);
                    }
                    catch (StubException ex)
                    {
                        answer = StubResponse.Error(ex.Status, ex.Code, ex.Message);
                    }
                }

                JToken answerBody = JValue.CreateNull();
                if (answer.Body.Length > 0)
                {
                    answerBody = answer.ContentType.StartsWith("application/json") ? JToken.Parse(answer.Text) : answer.Text;
                }
                responses.Add(new JObject
                {
                    ["id"] = entry["id"],
                    ["status"] = answer.Status,
                    ["headers"] = new JObject { ["Content-Type"] = answer.ContentType },
                    ["body"] = answerBody
                });
            }
            return StubResponse.Json(new JObject { ["responses"] = responses });
        }

        public string NewId(string prefix)
        {
            return prefix + (++_counter) + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
