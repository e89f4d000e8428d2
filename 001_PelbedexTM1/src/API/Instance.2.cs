/*
 * Wraps one named server instance behind a REST/OData API. Each method builds a resource path and
 * query options, sends them through a RestClient that is built on first use, and turns the JSON
 * reply into model objects or an APIException. ExecuteAsync adds the session-context header, a
 * Bearer header when one is set, and the stored cookies; it retries once on a 502 and can poll
 * Location links for asynchronous replies. When Settings.UseBatchRequests is on, calls that pass
 * batch: true are queued, and a 500 ms timer sends up to 1000 of them as one $batch POST. Login
 * loads the configuration and the cubes, which VersionComparison and CubeDimensions then need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;

using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;
using System.IO;

namespace Pelbedex.TM1.API
{
    public class Instance
    {
        /// <summary>
        /// Fires ProcessQueue every 500 ms while it is enabled. It is created stopped, Reset starts
        /// it, and ProcessQueue stops it once the queue is empty. System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, so ProcessQueue can run at the same time as caller
        /// code.
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Static, so every Instance shares this one lock. CubeDimensions takes it only when the
        /// dimension names of a cube are not cached yet, so each list is built once.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Server configuration, read once by Configuration() and then reused. VersionComparison
        /// reads its ProductVersion, so Configuration or Login must have run before any method that
        /// compares versions.
        /// </summary>
        private Configuration _configuration;
        /// <summary>
        /// Cube metadata keyed by cube name, ignoring case. LoadCubes fills it only when it is
        /// empty, Login and ClearCubesCache empty it, and CubeDimensions reads it. It is a plain
        /// Dictionary, not a concurrent one.
        /// </summary>
        private Dictionary<string, Cube> _cubeCache = new Dictionary<string, Cube>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Element attribute lists for each hierarchy. The key is the dimension name and the
        /// hierarchy name joined with nothing between them, so "Region" and "Region" give
        /// "RegionRegion". GetHierarchyAttributeType fills it and
        /// ClearDimensionHierarchyAttributesCache empties it.
        /// </summary>
        private ConcurrentDictionary<string, List<ElementAttribute>> _dimensionHierarchyAttributes = new ConcurrentDictionary<string, List<ElementAttribute>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dimension names for each cube, with a leading Sandboxes dimension left out.
        /// CubeDimensions fills it. Clearing _cubeCache does not touch these entries.
        /// </summary>
        private ConcurrentDictionary<string, string[]> _cubeDimensionsCache = new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, object> _cellCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Session cookies keyed by cookie name, using the default case-sensitive comparer.
        /// SetCookies adds or replaces entries, RestoreCookies swaps in a whole new dictionary, and
        /// AddCookies copies every entry onto each outgoing request.
        /// </summary>
        private Dictionary<string, Cookie> _cookies { get; set; } = new Dictionary<string, Cookie>();


        /// <summary>
        /// Static with a single slot, so Configuration and LoadCubes run one at a time across every
        /// Instance in the process, not just within one instance. Load calls them one after the
        /// other, never nested, so the slot is released before it is taken again.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        private static NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built on first use by RClient and kept from then on. Changes made later to BaseUrl,
        /// Name, ID, HostID or Settings.LocaleOverride do not reach it.
        /// </summary>
        private RestClient _rClient;
        /// <summary>
        /// Requests waiting for the next $batch POST. QueueRequest adds to it from any thread, and
        /// ProcessQueue takes from it on the timer thread.
        /// </summary>
        private ConcurrentQueue<WrappedRestRequest> _queue = new ConcurrentQueue<WrappedRestRequest>();
        /// <summary>
        /// Guards the start and stop decisions in Reset and ProcessQueue, so an enqueue happening
        /// now and the end-of-drain check cannot interleave inside either block.
        /// </summary>
        private readonly object _timerLock = new object();

        /// <summary>
        /// Upper limit, in characters, on any text written to the trace log by ExecuteBatch and
        /// TruncateForTrace. Longer text is cut and tagged with the number of characters removed.
        /// </summary>
        private const int MaxTraceTextLength = 4000;

        #region Constructor
        public Instance()
        {
            this._queue = new ConcurrentQueue<WrappedRestRequest>();

            // The 500 ms interval is the quiet period. Reset restarts it on every QueueRequest, so
            // requests sent within 500 ms of each other end up in the same batch. The timer is not
            // started here. AutoReset keeps its default, so once started the timer fires
            // repeatedly until it is stopped.
            this._timer = new System.Timers.Timer(500);
            this._timer.Elapsed += (sender, e) =>
            {
                ProcessQueue();
            };
        }
        #endregion

        /// <summary>
        /// Returns a task that completes only when the batch holding this request has been
        /// answered. ExecuteBatch and ProcessBatchResponse complete it only through SetResult, so a
        /// failed batch shows up as a response with status 400, not as a faulted task.
        /// </summary>
        public Task<IRestResponse> QueueRequest(RestRequest request)
        {
            // Pairs the request with the TaskCompletionSource that ExecuteBatch or
            // ProcessBatchResponse completes later.
            var task = new WrappedRestRequest(request);
            this._queue.Enqueue(task);

            // Restart the flush window after enqueuing, so a burst of calls keeps pushing the
            // flush back until the burst ends, and a ProcessQueue that found the queue empty and
            // stopped the timer meanwhile is followed by this start.
            Reset();
            return task.TaskCompletionSource.Task;
        }

        /// <summary>
        /// Runs on every timer tick. It takes at most 1000 queued requests, starts one $batch for
        /// them, and keeps the timer running while requests remain. A queue of 2500 is therefore
        /// sent as batches of 1000, 1000 and 500 on three successive ticks.
        /// </summary>
        public void ProcessQueue()
        {
            var batch = new List<WrappedRestRequest>();

            // The size check is evaluated before TryDequeue, so the loop keeps taking items until
            // the queue is empty or the batch holds 1000, and no item is taken and then dropped.
            while (batch.Count < 1000 && this._queue.TryDequeue(out var request))
            {
                batch.Add(request);
            }

            // An empty tick sends nothing. The random six-character id only tags this batch's log
            // lines.
            if (batch.Count > 0)
            {
                var id = CoreHelper.GenerateRandomString(6);
                // ExecuteBatch is async void and is not awaited. This method moves on to the timer
                // check while the $batch request is still in flight, so a later tick may start
                // another batch before this one returns.
                ExecuteBatch(batch, id);
            }

            // Uses the same lock as Reset. A request enqueued at this moment is either counted
            // here, which keeps the timer on, or sees the timer stopped and restarts it.
            lock (_timerLock)
            {
                if (this._queue.Count > 0)
                    this._timer.Start();
                else
                    Stop();
            }
        }

        /// <summary>
        /// Turns the queued RestRequests into one $batch body, sends it through
        /// Batch&lt;object&gt;(string), and completes every waiting task. Each inner request
        /// carries only its own headers, body and query parameters. ExecuteAsync attaches the
        /// client default headers, cookies and session-context header once, to the outer $batch
        /// request. Any exception, including a count mismatch, ends in the catch below, which
        /// answers every request in the batch with a bare 400 response.
        /// </summary>
        private async void ExecuteBatch(List<WrappedRestRequest> batch, string id)
        {
            _logger.Debug("ExecuteBatch. Batch ID:{0}. Number of requests in the batch:{1}", id, batch.Count());

            var batchRequests = new List<BatchRequest<object>>();

            //create batch request list from the queue
            var i = 0;
            foreach (var bReq in batch)
            {
                // Ids are 1-based strings, with "1" for the first request. ProcessBatchResponse
                // pairs replies by position and does not read the ids back.
                i++;

                var br = new BatchRequest<object>();
                br.id = i.ToString();

                // Add method
                var method = bReq.Request.Method.ToString();
                br.method = method;

                // Add headers
                var headers = bReq.Request.Parameters.FindAll(p => p.Type == ParameterType.HttpHeader);
                // Only HttpHeader parameters set on the request itself are copied, for example the
                // Accept override in ExecuteMDX or the text/plain Accept of the $count calls.
                // FindAll returns an empty list, not null, when nothing matches.
                if (headers != null && headers.Count() > 0)
                {
                    br.headers = new Dictionary<string, object>();
                    for (var j = 0; j < headers.Count(); j++)
                    {
                        br.headers.Add(headers[j].Name, headers[j].Value);
                    }
                }

                // Add body
                var body = bReq.Request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody);
                // A body is sent only for POST, PATCH and PUT, so a GET or DELETE carrying a
                // RequestBody parameter goes out without it. The parameter value is copied as it
                // is, so a body added as JSON text appears in the batch JSON as a string value.
                if (bReq.Request.Method == Method.POST
                    || bReq.Request.Method == Method.PATCH
                    || bReq.Request.Method == Method.PUT)
                {
                    if (body != null && body.Value != null) { br.body = body.Value; }
                }

                // Add URL and URL parameters
                var url = bReq.Request.Resource;

                // Query parameters are joined as name=value in the order they were added, using
                // the names and values as stored. Example: resource
                // Dimensions('D')/Hierarchies('H')/Elements with $select=Name,Index,Attributes and
                // $filter=Index eq 5 becomes
                // Dimensions('D')/Hierarchies('H')/Elements?$select=Name,Index,Attributes&$filter=Index
                // eq 5.
                var queryParameters = bReq.Request.Parameters.Where(p => p.Type == ParameterType.QueryString).Select(p => string.Format("{0}={1}", p.Name, p.Value));

                if (queryParameters.Any())
                {
                    var urlSeparator = "?";
                    // A resource that already carries a query, such as
                    // Elements?$top=1&$select=Name in GetFirstElement, gets & instead of a second
                    // ?.
                    if (HasQueryParameters(bReq.Request.Resource))
                    {
                        urlSeparator = "&";
                    }

                    url += urlSeparator + string.Join("&", queryParameters);
                }
                br.url = url;

                batchRequests.Add(br);
            }

            // Null members of each BatchRequest are left out, so a GET without headers or body is
            // written with only id, method and url. The array is then wrapped as
            // {"requests":[...]}.
            var requestBody = JsonConvert.SerializeObject(batchRequests, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            requestBody = string.Format("{{\"requests\":{0}}}", requestBody);
            if (_logger.IsTraceEnabled)
            {
                var traceBody = requestBody;
                // Example: a body of 4500 characters is logged as its first 4000 characters
                // followed by "... [truncated 500 chars]".
                if (traceBody.Length > MaxTraceTextLength)
                {
                    traceBody = traceBody.Substring(0, MaxTraceTextLength) + string.Format("... [truncated {0} chars]", requestBody.Length - MaxTraceTextLength);
                }
                _logger.Trace("ExecuteBatch. Batch ID:{0}. BatchRequestBody:{1}", id, traceBody);
            }
            else if (_logger.IsDebugEnabled)
            {
                _logger.Debug("ExecuteBatch. Batch ID:{0}. BatchRequestBodyLength:{1}", id, requestBody.Length);
            }

            try
            {
                // Batch<object> uses the direct ExecuteAsync, so the outer $batch request gets
                // ResponseCheck and the 502 retry. An HTTP error on it throws and lands in the
                // catch below.
                var result = await this.Batch<object>(requestBody);

                if (result.responses != null)
                {
                    // check if the request count equals response count, if not throw exception
                    if (result.responses.Count() != batch.Count())
                    {
                        _logger.Error("ExecuteBatch. Batch id:{0}.Number of requests ({1}) does not match number of responses ({2})", id, result.responses.Count(), batch.Count());
                        // This method's own catch catches this exception, so callers see a
                        // mismatch as status 400 on every queued request, never as a thrown error.
                        throw new APIException(string.Format("ExecuteBatch. Batch ID:{0}. No responses received.", id));
                    }

                    // set res.ResultCompletionSource to proper restresponse
                    ProcessBatchResponse(result, batch, id);
                }
                else
                {
                    // A reply with no responses array is handled the same way as a count mismatch.
                    _logger.Error("ExecuteBatch. Batch ID:{0}. No responses received.", id);
                    throw new APIException(string.Format("ExecuteBatch. Batch ID:{0}. No responses received.", id));
                }
            }
            catch (Exception e)
            {
                // Each waiting task gets a new RestResponse with only StatusCode set to 400 and no
                // Content assigned.
                _logger.Error(e, "ExecuteBatch. Batch ID:{0}. Unable to execute request. Setting errors for all requests in the queue.", id);
                for (var j = 0; j < batch.Count(); j++)
                {
                    batch[j].TaskCompletionSource.SetResult(new RestResponse { StatusCode = System.Net.HttpStatusCode.BadRequest });
                }
            }
        }

        /// <summary>
        /// Completes each queued task with the response at the same position: the i-th reply goes
        /// to batch[i], whatever its id field says. The counts must already match, as ExecuteBatch
        /// checks. With fewer responses, the remaining tasks would not be completed here.
        /// </summary>
        public void ProcessBatchResponse(BatchResponses<Object> res, List<WrappedRestRequest> batch, string id)
        {
            // Iterate through the responses, match with requests, and create RST response
            for (var i = 0; i < res.responses.Count(); i++)
            {
                var batchResponse = new RestResponse();

                // Parse the status code, set to InternalServerError (500) if invalid
                if (Enum.IsDefined(typeof(HttpStatusCode), res.responses[i].status))
                {
                    batchResponse.StatusCode = (HttpStatusCode)res.responses[i].status;
                }
                else
                {
                    _logger.Error("ProcessBatchResponse. Batch ID:{0}. Response ID:{1}. Invalid response status code: {2}", id, res.responses[i].id, res.responses[i].status);
                    batchResponse.StatusCode = HttpStatusCode.InternalServerError;
                }

                var batchBody = res.responses[i].body;
                // Body handling: null becomes empty content, and a JSON string value is used as
                // the content text. Anything else, such as an object or an array parsed into JSON
                // tokens, is serialized back to compact JSON, so callers can deserialize Content
                // just as they would after a direct request.
                if (batchBody == null)
                {
                    batchResponse.Content = string.Empty;
                }
                // If body is a string, set as content
                else if (batchBody is string)
                {
                    var bodyStr = batchBody as string;
                    batchResponse.Content = bodyStr;
                }
                // Else the body is an object or collection of objects, let's serialize it to a JSON string
                else
                {
                    batchResponse.Content = JsonConvert.SerializeObject(batchBody, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                }

                // Sets the RestResponse as a result of the original queued RestRequest task
                batch[i].TaskCompletionSource.SetResult(batchResponse);
            }
        }

        /// <summary>
        /// Restarts the 500 ms interval from now. Stopping an enabled timer and starting it again
        /// discards the time already elapsed, which pushes the flush back during a burst. Starting
        /// a stopped timer begins a fresh interval. Both branches leave the timer running.
        /// </summary>
        public void Reset()
        {
            lock (_timerLock)
            {
                if (this._timer.Enabled)
                {
                    this._timer.Stop();
                    this._timer.Start();
                }
                else
                {
                    this._timer.Start();
                }
            }
        }

        /// <summary>
        /// Stops the timer without taking _timerLock. ProcessQueue calls it from inside that lock
        /// when the queue is empty.
        /// </summary>
        public void Stop()
        {
            this._timer.Stop();
        }

        /// <summary>
        /// Stops and releases the timer, then clears the field, so a repeated call does nothing.
        /// QueueRequest, Reset and ProcessQueue use _timer without a null check, so none of them
        /// may be called after this.
        /// </summary>
        public void Dispose()
        {
            if (this._timer != null)
            {
                this._timer.Stop();
                this._timer.Dispose();
                this._timer = null;
            }
        }

        /// <summary>
        /// Checks if url has query parameters already
        /// </summary>
        /// <returns></returns>
        public static bool HasQueryParameters(string url)
        {
            // True when the text has a ?, then at least one character, an =, and at least one more
            // character. Examples: X?$select=Name is true, while X? and X?flag are false.
            return Regex.IsMatch(url, @"\?.+=.+");
        }

        class Request
        {
            private int ID { get; set; }
            private string CubeName { get; set; }
            private string[] Elements { get; set; }
        }

        #region Properties
        /// <summary>
        /// Static, so every Instance reads the same ExcelInfo. SessionContextHeader reads it on
        /// every request, so it must be set before the first call.
        /// </summary>
        public static ExcelInfo ExcelInfo { get; set; }
        /// <summary>
        /// Must be set before the first request: RClient reads LocaleOverride, and the ExecuteAsync
        /// paths read UseBatchRequests and UseAsyncRequest.
        /// </summary>
        public Settings Settings { get; set; }

        /// <summary>
        /// Url of the REST API. Format: http://host:port/api/v1
        /// </summary>
        public string BaseUrl { get; set; }

        public string ID { get; set; }
        public string HostID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set only by ResponseCheck, from the TM1-Authenticate header of a 401 reply. Its setter
        /// is private.
        /// </summary>
        public string AuthorizationHeader { get; private set; }
        /// <summary>
        /// Sandbox name sent as !sandbox with cell reads and writes. Null, empty or the literal
        /// [Base] means no parameter is added.
        /// </summary>
        public string Sandbox { get; set; }
        /// <summary>
        /// Set to true at the start of Login(). Logout sets it to false, and so does ResponseCheck
        /// on any 401 reply.
        /// </summary>
        public bool IsLoggedIn { get; internal set; }

        /// <summary>
        /// Callback run once at the end of each successful Login(), after the configuration and
        /// cubes have loaded.
        /// </summary>
        internal Action<Instance> LoginHandler { get; set; }

        /// <summary>
        /// Holds the Authorization value for Bearer tokens. AddAuthorizationAndCookies sends it
        /// only when it starts with "Bearer", and DescribeAuthState reports only whether it is set
        /// and how long it is.
        /// </summary>
        private string _arcAuthorizationHeader { get; set; }

        /// <summary>
        /// Returns null or short text unchanged. Longer text is cut to MaxTraceTextLength
        /// characters plus a suffix giving how many were removed, so 4010 characters become 4000
        /// followed by "... [truncated 10 chars]".
        /// </summary>
        private static string TruncateForTrace(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= MaxTraceTextLength)
            {
                return value;
            }

            return value.Substring(0, MaxTraceTextLength) + string.Format("... [truncated {0} chars]", value.Length - MaxTraceTextLength);
        }

        public void SetArcAuthorizationHeader(string headerValue)
        {
            _arcAuthorizationHeader = headerValue;
        }

        public string GetArcAuthorizationHeader()
        {
            return _arcAuthorizationHeader;
        }

        /// <summary>
        /// Adds or replaces cookies by name, skipping any whose value is empty or exactly "/".
        /// Example: cookies A=1 and B="/" store only A, and a later A=2 overwrites it. A null list
        /// throws from the foreach.
        /// </summary>
        public void SetCookies(List<Cookie> cookies)
        {
            foreach (var cookie in cookies)
            {
                if (cookie.Value != "/" && !string.IsNullOrEmpty(cookie.Value))
                {
                    if (_cookies.ContainsKey(cookie.Name))
                    {
                        _cookies[cookie.Name] = cookie;
                    }
                    else
                    {
                        _cookies.Add(cookie.Name, cookie);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the dictionary object itself. The instance and the caller then share one
        /// dictionary, so later SetCookies calls also change the caller's copy.
        /// </summary>
        public void RestoreCookies(Dictionary<string, Cookie> cookies)
        {
            _cookies = cookies;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by the caller affect the
        /// cookies on later requests.
        /// </summary>
        public Dictionary<string, Cookie> GetCookies()
        {
            return _cookies;
        }

        /// <summary>
        /// Built on first access and then cached. Content-Language and Accept-Language use
        /// Settings.LocaleOverride, trimmed, when it is not empty, and the current culture name
        /// otherwise. en-BE is then sent as fr-BE. Settings must not be null at this point.
        /// </summary>
        private RestClient RClient
        {
            get
            {
                if (_rClient == null)
                {
                    var cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                    if (!string.IsNullOrEmpty(this.Settings.LocaleOverride))
                    {
                        cultureName = this.Settings.LocaleOverride.Trim();
                    }

                    //Quickfix for Belgium
                    if (cultureName.Equals("en-BE"))
                    {
                        cultureName = "fr-BE";
                    }

                    // The base address is BaseUrl, then the instance Name, then a trailing slash,
                    // so resource paths such as "Cubes" resolve under the instance. For example,
                    // Name Sales turns the resource Cubes into BaseUrl/Sales/Cubes.
                    _rClient = new RestClient(BaseUrl + "/" + Name + "/");

                    // Remove timeout
                    _rClient.Timeout = -1;

                    // Add default headers
                    _rClient.AddDefaultHeader("x-host-id", HostID);
                    // HostID and ID go out as x-host-id and x-instance-id on every request sent
                    // through this client, including $batch and polling requests.
                    _rClient.AddDefaultHeader("x-instance-id", ID);
                    // This Accept value is only a client default. A request can add its own
                    // Accept: ExecuteMDX does this for the compact format, and the $count and
                    // $value calls do it for text/plain.
                    _rClient.AddDefaultHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");
                    _rClient.AddDefaultHeader("Content-Language", cultureName);
                    _rClient.AddDefaultHeader("Accept-Language", cultureName);

                }
                return _rClient;
            }
        }

        /// <summary>
        /// Decides what a reply means: true for success, false for a 502 so the caller retries, and
        /// an APIException with the status code for anything else. A 401 also marks the instance
        /// logged out and keeps the TM1-Authenticate header value. For other errors the message is
        /// taken from the JSON error body if it has one, then the raw content, then "Status
        /// &lt;code&gt;". A connection failure with no status and no content gives "Status 0".
        /// </summary>
        private bool ResponseCheck(IRestRequest req, IRestResponse res)
        {
            if (!res.IsSuccessful)
            {
                if (res.StatusCode == HttpStatusCode.BadGateway)
                {
                    return false;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    this.IsLoggedIn = false;
                    foreach (var h in res.Headers)
                    {
                        // Header names are compared in lower case, so any capitalisation matches.
                        // If several headers match, the last one wins.
                        if (h.Name.ToLower() == "tm1-authenticate")
                        {
                            this.AuthorizationHeader = h.Value.ToString();
                        }
                    }

                    throw new APIException((int)res.StatusCode, res.StatusCode.ToString());
                }

                if (!string.IsNullOrEmpty(res.Content))
                {
                    // The first catch passes on the APIException thrown inside the try. The
                    // general catch only sees a body that is not valid JSON, and falls back to the
                    // raw content as the message.
                    try
                    {
                        ErrorResult result = JsonConvert.DeserializeObject<ErrorResult>(res.Content);
                        if (result != null && result.Error != null && !string.IsNullOrEmpty(result.Error.Message))
                        {
                            throw new APIException((int)res.StatusCode, result.Error.Message, res.ErrorException);
                        }
                        else
                        {
                            throw new APIException((int)res.StatusCode, res.Content, res.ErrorException);
                        }
                    }
                    catch (APIException exc)
                    {
                        throw exc;
                    }
                    catch (Exception)
                    {
                        throw new APIException((int)res.StatusCode, res.Content, res.ErrorException);
                    }
                }
                else
                {
                    throw new APIException((int)res.StatusCode, string.Format("Status {0}", res.StatusCode), res.ErrorException);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a log line about credentials without their values: whether a Bearer header is
        /// held, its length, and the cookie count and names. Example: "Auth: bearer=True (len 812);
        /// cookies=2 [A, B]".
        /// </summary>
        private string DescribeAuthState()
        {
            var hasBearer = _arcAuthorizationHeader != null && _arcAuthorizationHeader.StartsWith("Bearer");
            var bearerLen = _arcAuthorizationHeader == null ? 0 : _arcAuthorizationHeader.Length;
            var cookieNames = _cookies.Count == 0 ? "" : string.Join(", ", _cookies.Values.Select(c => c.Name));
            return string.Format("Auth: bearer={0} (len {1}); cookies={2} [{3}]", hasBearer, bearerLen, _cookies.Count, cookieNames);
        }

        /// <summary>
        /// Attaches every stored cookie as a cookie parameter by name and value. Response cookies
        /// are not read back here.
        /// </summary>
        private void AddCookies(IRestRequest req)
        {
            foreach (var ck in _cookies)
            {
                req.AddParameter(ck.Value.Name, ck.Value.Value, ParameterType.Cookie);
            }
            _logger.Trace("AddCookies: attached {0} cookie(s) to {1} [{2}]", _cookies.Count, req.Resource, _cookies.Count == 0 ? "" : string.Join(", ", _cookies.Values.Select(c => c.Name)));
        }

        /// <summary>
        /// Sends the stored value as the Authorization header only when it starts with "Bearer";
        /// otherwise the request relies on cookies alone. Cookies are attached in both cases.
        /// </summary>
        private void AddAuthorizationAndCookies(IRestRequest req)
        {
            if (_arcAuthorizationHeader != null && _arcAuthorizationHeader.StartsWith("Bearer"))
            {
                req.AddHeader("Authorization", _arcAuthorizationHeader);
            }
            else
            {
                _logger.Trace("AddAuthorizationAndCookies: no Bearer authorization header available for {0}", req.Resource);
            }
            AddCookies(req);
        }

        /// <summary>
        /// Routes a call. When batch is true and Settings.UseBatchRequests is exactly true, the
        /// request is queued and later sent inside a $batch; otherwise it is sent at once. A queued
        /// reply skips ResponseCheck and the retry, so the caller gets an error status back as a
        /// response, not as an exception.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest req, bool batch)
        {
            if (batch && this.Settings.UseBatchRequests == true)
            {
                var queueResponse = await QueueRequest(req);
                return queueResponse;
            }
            else
            {
                var TM1Response = await ExecuteAsync(req);
                return TM1Response;
            }
        }

        /// <summary>
        /// Public entry point for a request built by the caller. It gets the same headers, cookies,
        /// retry and error handling as the methods here, and is never queued.
        /// </summary>
        public async Task<IRestResponse> ExecuteRequestAsync(RestRequest req)
        {
            var TM1Response = await ExecuteAsync(req);
            return TM1Response;
        }

        /// <summary>
        /// Sends one request, with the session context, Bearer header and cookies, in at most two
        /// passes. A 502 counts as a failed pass and is retried after 500 ms. After two 502s the
        /// last 502 response is returned rather than thrown, so a caller's own StatusCode &gt;= 400
        /// test sees it. Any other error status throws from ResponseCheck. When UseAsyncRequest is
        /// true, a 202 reply is followed by polling its Location link until the status is no longer
        /// 202.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest req)
        {
            _logger.Debug("ExecuteAsync Resource: {0}", req.Resource);
            IRestResponse res = null;
            // The session-context header is rebuilt for every send from the static ExcelInfo, so
            // it reflects the workbook and worksheet names at that moment.
            req.AddHeader("TM1-SessionContext", SessionContextHeader());
            AddAuthorizationAndCookies(req);
            var retries = 0;
            while (retries < 2)
            {
                try
                {
                    // When UseAsyncRequest is null or false, the request falls through to the
                    // plain send below.
                    if (this.Settings.UseAsyncRequest != null)
                    {
                        if ((bool)this.Settings.UseAsyncRequest)
                        {
                            req.AddHeader("Prefer", "respond-async");
                            res = await RClient.ExecuteAsync(req);

                            if (ResponseCheck(req, res))
                            {
                                if (res.StatusCode != HttpStatusCode.Accepted)
                                {
                                    return res;
                                }

                                // A 202 means the server accepted the request without finishing
                                // it. After a 100 ms pause the Location link is followed. If the
                                // 202 has no usable link, the pass ends and the whole request is
                                // sent again on the next pass.
                                await Task.Delay(100);

                                var link = ExtractLocationHeader(res);

                                // Polls every second until a reply other than 202 arrives. That
                                // reply goes through ResponseCheck, so an error status throws. A
                                // 502 is returned without a retry, because the result of
                                // ResponseCheck is not used here.
                                while (!string.IsNullOrEmpty(link))
                                {
                                    res = await Async(link);
                                    if (res.StatusCode != HttpStatusCode.Accepted)
                                    {
                                        ResponseCheck(req, res);
                                        return res;
                                    }

                                    link = ExtractLocationHeader(res);

                                    await Task.Delay(1000);
                                }
                            }
                            else
                            {
                                await Task.Delay(500);
                            }
                            // continue skips the retries++ at the bottom, so each asynchronous
                            // pass is counted once.
                            retries++;
                            continue;
                        }
                    }
                    res = await RClient.ExecuteAsync(req);
                    if (ResponseCheck(req, res))
                    {
                        return res;
                    }
                    // Only a 502 reaches this delay. The loop then makes its second and last
                    // attempt.
                    await Task.Delay(500);
                }
                catch (APIException exc)
                {
                    throw exc;
                }
                catch (Exception exc)
                {
                    // APIExceptions from ResponseCheck pass through unchanged. Any other
                    // exception, such as a transport failure, is wrapped with its message.
                    throw new APIException(exc.Message, exc);
                }
                retries++;
            }
            return res;
        }

        /// <summary>
        /// Returns the part of the Location header that starts at "_async", which RClient then
        /// resolves against the instance address. For example, a header ending in /_async('7')
        /// gives "_async('7')". The header name must match "Location" exactly, and a link without
        /// "_async" gives null.
        /// </summary>
        private string ExtractLocationHeader(IRestResponse res)
        {
            foreach (var h in res.Headers)
            {
                if (h.Name == "Location")
                {
                    var link = h.Value.ToString();
                    if (link.Contains("_async"))
                    {
                        link = link.Substring(link.IndexOf("_async"));
                        return link;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One poll of an asynchronous result: a GET that accepts gzip/deflate and carries the
        /// Bearer header and cookies, but not the session-context header. The reply is returned
        /// unchecked for the caller's loop to inspect.
        /// </summary>
        private async Task<IRestResponse> Async(string link)
        {
            try
            {
                var req = new RestRequest(link, Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                AddAuthorizationAndCookies(req);
                return await RClient.ExecuteAsync(req);
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing async check", exc);
            }
        }
        /// <summary>
        /// When ExcelInfo.DetailedSliceContextInfo is false, the header is just "Slice".
        /// </summary>
        private string SessionContextHeader()
        {
            if (!Instance.ExcelInfo.DetailedSliceContextInfo)
            {
                return "Slice";
            }

            // Build a context header: "Slice/{version}; Excel/{ver} ({bitness}, {workbook}, {worksheet})".
            // Control characters are replaced with '?'.
            var raw = string.Format("Slice/{0}; Excel/{1} ({2}, {3}, {4})",
                Instance.ExcelInfo.SliceVersion,
                Instance.ExcelInfo.Version,
                Instance.ExcelInfo.Bitness,
                Instance.ExcelInfo.ActiveWorkbookName,
                Instance.ExcelInfo.ActiveWorksheetName);

            // Each UTF-8 byte becomes one char. A non-ASCII character such as é, bytes C3 A9, is
            // therefore sent as the two characters Ã and ©.
            var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
            var sb = new System.Text.StringBuilder(bytes.Length);
            foreach (var b in bytes)
            {
                sb.Append(b < 32 || b == 127 ? '?' : (char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Blocking version of ExecuteAsync for synchronous callers. It adds the same headers and
        /// applies the same two-pass 502 retry, with a blocking 500 ms sleep, but it does not poll,
        /// so a 202 is returned as it is.
        /// </summary>
        private IRestResponse Execute(RestRequest req)
        {
            _logger.Debug("Execute Sync Resource: {0}", req.Resource);
            IRestResponse res = null;
            req.AddHeader("TM1-SessionContext", SessionContextHeader());
            AddAuthorizationAndCookies(req);
            var retries = 0;

            while (retries < 2)
            {
                try
                {
                    res = RClient.Execute(req);
                    if (ResponseCheck(req, res))
                    {
                        return res;
                    }
                    System.Threading.Thread.Sleep(500);
                }
                catch (APIException exc)
                {
                    throw exc;
                }
                catch (Exception exc)
                {
                    throw new APIException(exc.Message, exc);
                }
                retries++;
            }
            return res;
        }

        /// <summary>
        /// Cache of all cubes on the TM1 Server
        /// </summary>
        public Dictionary<string, Cube> Cubes
        {
            // Returns the live cache, not a copy. It is empty until LoadCubes has run.
            get
            {
                return _cubeCache;
            }
        }

        /// <summary>
        /// Compares the server's ProductVersion with the given version using System.Version. The
        /// result is negative, zero or positive when the server is older, equal or newer. Example:
        /// "12.2.0" against "12.2" gives 1, because a missing build part counts as lower, so a
        /// check written as &gt;= 0 passes. A string that System.Version cannot parse throws.
        /// </summary>
        public int VersionComparison(string version)
        {
            Version thisVersion = new Version(_configuration.ProductVersion);
            Version otherVersion = new Version(version);
            return thisVersion.CompareTo(otherVersion);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Login to the instance.
        /// </summary>
        /// <returns>True if login was successful. False if not.</returns>
        public async Task<bool> Login()
        {
            // Marks the instance logged in before loading, then empties the cube cache so
            // LoadCubes fetches it again. Configuration() keeps a stored value, so a repeat login
            // reloads the cubes but not the configuration. An APIException, such as a 401 from
            // ResponseCheck, is logged with the auth state and rethrown; anything else is wrapped.
            try
            {
                _logger.Info("Begin login for instance {0}. {1}", Name, DescribeAuthState());
                this.IsLoggedIn = true;

                //TM1 10.1: Clear cache and Load Cubes
                _logger.Debug("Clear cubes cache {0}", Name);
                _cubeCache.Clear();
                await Load();

                _logger.Debug("Invoking LoginHandler for {0}", Name);
                this.LoginHandler?.Invoke(this);

                _logger.Info("Login completed successfully for instance {0}", Name);
                return true;
            }
            catch (APIException e)
            {
                _logger.Error("Instance login API Exception for {0}: {1}. {2}", Name, e.Message, DescribeAuthState());
                throw e;
            }
            catch (Exception e)
            {
                _logger.Error("Instance login Exception: {0}", e.Message);
                throw new APIException("Error logging in", e);
            }
        }

        /// <summary>
        /// Log out
        /// </summary>
        public void Logout()
        {
            // Only clears the flag. Cookies, the Bearer value and all caches are kept.
            this.IsLoggedIn = false;
        }

        #endregion

        /// <summary>
        /// Gets Element from a Dimension:Hierarchy
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <param name="subset"></param>
        public async Task<Element> GetDimensionElement(string dimension, string hierarchy, object element, string subset)
        {
            // Picks one of three lookups by the runtime type of element. A double with no subset
            // is matched on the element Index; a double with a subset is taken by its 1-based
            // position in that subset; anything else is read by name. Every branch may be queued.
            // An empty result list makes Value[0] throw, which is reported as "Error getting
            // dimension element".
            try
            {
                RestRequest req;
                IRestResponse res;

                // It's a number, but no subset: use element index as key in the DimensionElements endpoint
                if (element.GetType().Name == "Double" && String.IsNullOrEmpty(subset))
                {
                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements", Method.GET);
                    req.AddQueryParameter("$select", "Name,Index,Attributes");
                    // The double is appended in its default text form, so 5.0 becomes "Index eq
                    // 5".
                    req.AddQueryParameter("$filter", "Index eq " + element);
                    res = await ExecuteAsync(req, batch: true);
                    return JsonConvert.DeserializeObject<ListResult<Element>>(res.Content).Value[0];
                }
                // It's a number and subset
                else if (element.GetType().Name == "Double" && !String.IsNullOrEmpty(subset))
                {
                    // Position is 1-based: element 3 gives $skip=2 with $top=1, which is the third
                    // subset element. int.Parse fails on the text of a fraction such as 2.5, and
                    // the wrapped APIException reports that.
                    var index = (int.Parse(element.ToString()) - 1);
                    var skip = index.ToString();

                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Subsets('" + MemberHelper.EscapeURLName(subset) + "')/Elements", Method.GET);
                    req.AddQueryParameter("$select", "Name,Index,Attributes");
                    req.AddQueryParameter("$skip", skip);
                    req.AddQueryParameter("$top", "1");
                    res = await ExecuteAsync(req, batch: true);
                    return JsonConvert.DeserializeObject<ListResult<Element>>(res.Content).Value[0];
                }
                else
                {
                    var e = element.ToString();
                    // Only the part after the last ^ is used as the element name, so
                    // "Total^Q1^Jan" gives "Jan".
                    if (e.Contains("^"))
                    {
                        var spl = e.Split('^');
                        e = spl[spl.Length - 1];
                    }

                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(e) + "')", Method.GET);
                    req.AddQueryParameter("$select", "Name,Index,Attributes");
                    res = await ExecuteAsync(req, batch: true);
                    return JsonConvert.DeserializeObject<Element>(res.Content);
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting dimension element", exc);
            }
        }

        /// <summary>
        /// Build a Tuple based on elements
        /// </summary>
        /// <param name="cubeName"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public string[] BuildTuple(string cubeName, params string[] elements)
        {
            // Returns one MDX member string per cube dimension, in cube order; each entry may hold
            // several members joined by commas. MemberHelper.SplitHierarchyElement splits each
            // member. One part uses the dimension name as the hierarchy, two parts give the
            // hierarchy and the element, and more parts throw. Example: dimension Region with
            // member North gives "[Region].[Region].[North]", with names passed through
            // EscapeMDXName. The number of elements must equal the cube's dimension count without
            // Sandboxes.
            var cubeDimensions = CubeDimensions(cubeName);
            if (cubeDimensions.Count() != elements.Count())
            {
                throw new APIException(string.Format("There are {0} dimensions but {1} elements provided", cubeDimensions.Count(), elements.Count()));
            }

            var tuples = new string[cubeDimensions.Length];

            for (var i = 0; i < cubeDimensions.Length; i++)
            {
                var multipleElements = MemberHelper.SplitMembers(elements[i]);
                var result = "";

                for (var j = 0; j < multipleElements.Length; j++)
                {
                    if (j > 0)
                    {
                        result += ",";
                    }

                    var hierarchyMember = MemberHelper.SplitHierarchyElement(multipleElements[j]);

                    if (hierarchyMember.Length == 1)
                    {
                        result += string.Format("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(hierarchyMember[0]));
                    }
                    else if (hierarchyMember.Length == 2)
                    {
                        result += string.Format("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(hierarchyMember[0]), MemberHelper.EscapeMDXName(hierarchyMember[1]));
                    }
                    else
                    {
                        throw new APIException(String.Format("Invalid DBR formula. Error at {0}", string.Join(",", multipleElements[j])));
                    }
                }
                tuples[i] = result;
            }

            return tuples;
        }

        /// <summary>
        /// Build a MDX based on elements
        /// </summary>
        /// <param name="cubeName"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public string BuildMDX(string cubeName, params string[] elements)
        {
            // Builds a one-column query whose single tuple lists every member of every dimension.
            // For example, dimensions A and B with members x and y give "SELECT
            // {([A].[A].[x],[B].[B].[y])} ON 0 FROM [Cube]". Unlike BuildTuple, a count mismatch
            // here raises a plain Exception, not an APIException.
            var cubeDimensions = CubeDimensions(cubeName);
            if (cubeDimensions.Count() != elements.Count())
            {
                throw new Exception(string.Format("There are {0} dimensions but {1} elements provided", cubeDimensions.Count(), elements.Count()));
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT {(");
            for (var i = 0; i < cubeDimensions.Count(); i++)
            {
                var multipleElements = MemberHelper.SplitMembers(elements[i]);
                for (var j = 0; j < multipleElements.Length; j++)
                {
                    // A comma goes before every member except the very first, both across
                    // dimensions and within one dimension.
                    if (i > 0 || j > 0)
                    {
                        sb.Append(",");
                    }

                    var hierarchyMember = MemberHelper.SplitHierarchyElement(multipleElements[j]);

                    if (hierarchyMember.Length == 1)
                    {
                        sb.AppendFormat("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(hierarchyMember[0]));
                    }
                    else if (hierarchyMember.Length == 2)
                    {
                        sb.AppendFormat("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(cubeDimensions[i]), MemberHelper.EscapeMDXName(hierarchyMember[0]), MemberHelper.EscapeMDXName(hierarchyMember[1]));
                    }
                    else
                    {
                        throw new APIException(String.Format("Invalid DBR formula. Error at {0}", String.Join(",", multipleElements[j])));
                    }
                }
            }
            // The doubled brace in the format string produces a single }, which closes the set
            // opened by "SELECT {(".
            sb.AppendFormat(")}} ON 0 FROM [{0}]", MemberHelper.EscapeMDXName(cubeName));

            return sb.ToString();
        }

        /// <summary>
        /// This default form deletes the cellset after reading it.
        /// </summary>
        public async Task<MDXResult> ExecuteMDX(string MDX)
        {
            return await this.ExecuteMDX(MDX, false);
        }

        /// <summary>
        /// Executes a MDX query
        /// </summary>
        /// <param name="MDX"></param>
        /// <returns></returns>
        public async Task<MDXResult> ExecuteMDX(string MDX, bool keepCellset)
        {
            // Posts the MDX to ExecuteMDX, possibly through the queue, and reads each cell's
            // ordinal, value, updateable flag and annotated flag. Servers at 11.6 or newer are
            // asked for the compact reply, read with MDXCompactResultConverter; older servers get
            // the regular form. Unless keepCellset is true, CellsetDelete removes the cellset in
            // the background without being awaited.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Cells($select=Ordinal,Value,Updateable,Annotated)");
                // The sandbox is added unless it is empty or the literal "[Base]". Every method
                // here that sends !sandbox uses this same test.
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                req.AddJsonBody(new { MDX = MDX });

                if (VersionComparison("11.6") >= 0)
                {
                    req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none;tm1.compact=v0");
                    var compactRes = await ExecuteAsync(req, batch: true);
                    var settings = new JsonSerializerSettings { Converters = new MDXCompactResultConverter[] { new MDXCompactResultConverter() } };
                    var result = JsonConvert.DeserializeObject<MDXCompactResult>(compactRes.Content, settings).Value;
                    var compactCellCount = 0;
                    if (result != null && result.Cells != null)
                    {
                        compactCellCount = result.Cells.Length;
                        if (!keepCellset)
                        {
                            // return this as a call back
                            CellsetDelete(result.ID);
                        }
                    }
                    // The stopwatch is still running, so ElapsedMilliseconds gives the time taken
                    // so far.
                    _logger.Info("Executed query in {0}ms with {1} compact cells", watch.ElapsedMilliseconds, compactCellCount);
                    return result;
                }

                var res = await ExecuteAsync(req, batch: true);
                var mDXResult = JsonConvert.DeserializeObject<MDXResult>(res.Content);
                int cellCount = 0;
                if (mDXResult != null && mDXResult.Cells != null)
                {
                    cellCount = mDXResult.Cells.Length;
                    if (!keepCellset)
                    {
                        // return this as a call back
                        CellsetDelete(mDXResult.ID);
                    }
                }
                _logger.Info("Executed query in {0}ms with {1} cells", watch.ElapsedMilliseconds, cellCount);
                return mDXResult;
            }
            catch (APIException ex)
            {
                throw ex;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Reads the value and picklist data of each cell. It is never queued. When cells come
        /// back, the cellset is always deleted afterwards. A null reply makes mDXResult.Cells
        /// throw, and that exception is wrapped.
        /// </summary>
        public async Task<MDXResult> ExecuteMDXCheckPicklist(string MDX)
        {
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Cells($select=Value,HasPicklist,PicklistValues)");
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req);
                var mDXResult = JsonConvert.DeserializeObject<MDXResult>(res.Content);
                watch.Stop();
                int cellCount = 0;
                if (mDXResult.Cells != null)
                {
                    cellCount = mDXResult.Cells.Length;
                    CellsetDelete(mDXResult.ID);
                }
                _logger.Debug("Executed query in {0}ms with {1} cells", watch.ElapsedMilliseconds, cellCount);
                return mDXResult;
            }
            catch (APIException ex)
            {
                throw ex;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Synchronous. Only the axis with Ordinal 1 is expanded, with each member's level, parent,
        /// element type, components and parents. No cells are requested.
        /// </summary>
        public Cellset ExecuteMDXRows(string MDX)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Axes($filter=Ordinal eq 1;$expand=Tuples($expand=Members($expand=Level,Parent,Element($select=Type;$expand=Components,Parents))))");
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                req.AddJsonBody(new { MDX = MDX });
                var res = Execute(req);
                var cellset = JsonConvert.DeserializeObject<Cellset>(res.Content);
                watch.Stop();
                _logger.Info("Executed query in {0}ms", watch.ElapsedMilliseconds);
                return cellset;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                watch.Stop();
                throw new APIException("Error executing MDX Rows", exc);
            }
        }

        /// <summary>
        /// Synchronous read of a whole view: the cube name, every axis with its hierarchies and
        /// dimensions, the tuple members, and the cell values with their updateable and annotated
        /// flags. The cellset is deleted after parsing, without waiting.
        /// </summary>
        public Cellset ExecuteMDXActiveForm(string MDX)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Cube($select=Name),Axes($expand=Hierarchies($expand=Dimension($select=Name)),Tuples($expand=Members($expand=Level,Parent,Element($select=Type)))),Cells($select=Value,Updateable,Annotated)");
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                req.AddJsonBody(new { MDX = MDX });
                var res = Execute(req);
                var cellset = JsonConvert.DeserializeObject<Cellset>(res.Content);
                watch.Stop();
                _logger.Info("Executed query in {0}ms", watch.ElapsedMilliseconds);
                CellsetDelete(cellset.ID);
                return cellset;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                watch.Stop();
                throw new APIException("Error executing MDX for Active Form", exc);
            }
        }

        /// <summary>
        /// Executes a MDX that returns a set of elements
        /// </summary>
        /// <param name="MDX"></param>
        /// <returns></returns>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpressionActiveForm(string MDX)
        {
            // Set query that expands the level, parent and element type of every tuple member. It
            // may be queued and sends no sandbox. The logged Cardinality is read from the reply.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Tuples($expand=Members($expand=Level,Parent,Element($select=Type)))");
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req, batch: true);
                MDXSetExpressionResult mDXResult = JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);
                watch.Stop();
                _logger.Info("Executed mdx set expression query in {0}ms with {1} elements", watch.ElapsedMilliseconds, mDXResult.Cardinality);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("Executed mdx set expression query. MDX: {0}", TruncateForTrace(MDX));
                }
                return mDXResult;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Executes a MDX that returns a set of elements
        /// </summary>
        /// <param name="MDX"></param>
        /// <returns></returns>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpressionNoLimit(string MDX)
        {
            // Same endpoint, asking only for member names and attributes, with no limit on the
            // number of tuples.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Tuples($expand=Members($select=Name,Attributes))");
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req, batch: true);
                MDXSetExpressionResult mDXResult = JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);
                watch.Stop();
                _logger.Info("Executed mdx set expression query in {0}ms with {1} elements", watch.ElapsedMilliseconds, mDXResult.Cardinality);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("Executed mdx set expression query. MDX: {0}", TruncateForTrace(MDX));
                }
                return mDXResult;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Executes a MDX that returns a set of elements
        /// </summary>
        /// <param name="MDX"></param>
        /// <returns></returns>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpression(string MDX)
        {
            // Returns at most the first 100 tuples, through $top=100, with each member's name,
            // unique name and attributes.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Tuples($top=100;$expand=Members($select=Name,UniqueName,Attributes))");
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req, batch: true);
                MDXSetExpressionResult mDXResult = JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);
                watch.Stop();
                _logger.Info("Executed mdx set expression query in {0}ms with {1} elements", watch.ElapsedMilliseconds, mDXResult.Cardinality);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("Executed mdx set expression query. MDX: {0}", TruncateForTrace(MDX));
                }
                return mDXResult;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Executes a MDX that returns a set of elements
        /// </summary>
        /// <param name="MDX"></param>
        /// <returns></returns>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpression(string MDX, int tuplesLimit, bool batch)
        {
            // A tuplesLimit above 0 caps the tuples with $top; 0 or less requests all of them and
            // adds LocalizedAttributes to each member. Both forms also expand each member's
            // hierarchy unique name and its element attributes filtered on Type eq 2. batch
            // decides whether the call may be queued.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                if (tuplesLimit > 0)
                {
                    req.AddQueryParameter("$expand", "Tuples($top=" + tuplesLimit + ";$expand=Members($select=Name,Attributes;$expand=Hierarchy($select=UniqueName;$expand=ElementAttributes($filter=Type eq 2))))");
                }
                else
                {
                    req.AddQueryParameter("$expand", "Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes,Hierarchy($select=UniqueName;$expand=ElementAttributes($filter=Type eq 2))))");
                }
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req, batch: batch);
                MDXSetExpressionResult mDXResult = JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);
                watch.Stop();
                _logger.Info("Executed mdx set expression query in {0}ms with {1} elements", watch.ElapsedMilliseconds, mDXResult.Cardinality);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("Executed mdx set expression query. MDX: {0}", TruncateForTrace(MDX));
                }
                return mDXResult;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error executing MDX", exc);
            }
        }

        /// <summary>
        /// Posts a value to a Cube Cell
        /// </summary>
        /// <param name="dbFormula"></param>
        public async Task UpdateCubeCell(IDB dbFormula)
        {
            // Sends at once. Use the two-argument overload to allow queuing.
            await UpdateCubeCell(dbFormula, false);
        }

        /// <summary>
        /// Posts a value to a Cube Cell
        /// </summary>
        /// <param name="dbFormula"></param>
        public async Task UpdateCubeCell(IDB dbFormula, bool batch)
        {
            // Writes one value to one cell. Each tuple member becomes a
            // Dimensions/Hierarchies/Elements path, those paths form the single entry in Cells,
            // and the value is sent as the text of dbFormula.Value.ToString(). A null Value throws
            // before the try, so that error is not wrapped.
            TM1CellUpdateRequest cellsPayload = new TM1CellUpdateRequest();
            TM1Tuple tuple = new TM1Tuple();
            tuple.Tuple = new List<string>();
            foreach (var tupleElement in dbFormula.Tuple)
            {
                tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(tupleElement.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(tupleElement.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(tupleElement.Element) + "')");
            }

            cellsPayload.Cells = new List<TM1Tuple>();
            cellsPayload.Cells.Add(tuple);
            cellsPayload.Value = dbFormula.Value.ToString();

            try
            {
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(dbFormula.Cube) + "')/tm1.Update", Method.POST);
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                var data = JsonConvert.SerializeObject(cellsPayload);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("UpdateCubeCell Payload: {0}", TruncateForTrace(data));
                }
                else if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("UpdateCubeCell PayloadLength: {0}", data.Length);
                }
                // The body is the JSON text itself, sent as application/json. On the queued path
                // it is therefore copied into the batch as a string value.
                req.AddParameter("application/json", data,ParameterType.RequestBody);
                // A queued write comes back unchecked, so its error status is raised here.
                var res = await ExecuteAsync(req, batch);
                if ((int)res.StatusCode >= 400) throw new APIException((int)res.StatusCode, res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error updating a cell value", exc);
            }
        }

        /// <summary>
        /// Posts a value to a Cube Cell
        /// </summary>
        /// <param name="dbs"></param>
        /// <param name="value"></param>
        public async Task UpdateCubeCells(List<IDB> dbs, string value)
        {
            // Writes the same value to several cells of one cube in a single request, never
            // queued. The cube name comes from the first entry only. An empty list throws
            // ArgumentOutOfRangeException before the try, so it is not wrapped.
            var cube = dbs[0].Cube;

            TM1CellUpdateRequest cellsPayload = new TM1CellUpdateRequest();
            cellsPayload.Cells = new List<TM1Tuple>();

            for (var i = 0; i < dbs.Count; i++)
            {
                TM1Tuple tuple = new TM1Tuple();
                tuple.Tuple = new List<string>();

                foreach (var tupleElement in dbs[i].Tuple)
                {
                    tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(tupleElement.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(tupleElement.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(tupleElement.Element) + "')");
                }

                cellsPayload.Cells.Add(tuple);

            }
            cellsPayload.Value = value;

            try
            {
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update", Method.POST);
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                var data = JsonConvert.SerializeObject(cellsPayload);
                req.AddParameter("application/json", data, ParameterType.RequestBody);
                await ExecuteAsync(req);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error updating a cell value", exc);
            }
        }

        /// <summary>
        /// Posts a value to a Cube Cell
        /// </summary>
        /// <param name="cellsPayload"></param>
        public async Task UpdateCubeCells(TM1CellUpdateRequest cellsPayload)
        {
            try
            {                
                // Posts a payload built by the caller to the instance-level Update resource
                // instead of a cube's tm1.Update. Never queued.
                var req = new RestRequest("Update", Method.POST);
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                var data = JsonConvert.SerializeObject(cellsPayload);
                req.AddParameter("application/json", data, ParameterType.RequestBody);
                await ExecuteAsync(req);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error updating a cell value", exc);
            }
        }

        /// <summary>
        /// Executes a TI process
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public async Task<ProcessExecuteResult> ExecuteProcess(string processName, List<ExecuteProcessParameter> parameters)
        {
            // Runs a process and returns its ExecuteWithReturn result with the error log file
            // expanded. Status code 0 returns at once. Any other status also returns the result,
            // with ErrorLogFile.Content filled from GetErrorLog when a file name came back, or
            // with text saying why it could not be read. Callers must check the status themselves;
            // only transport and HTTP errors throw.
            ExecuteProcessRequest executeProcessRequest = new ExecuteProcessRequest();
            executeProcessRequest.Parameters = new List<ExecuteProcessParameter>();
            executeProcessRequest.Parameters = parameters;

            try
            {
                var req = new RestRequest("Processes('" + MemberHelper.EscapeURLName(processName) + "')/tm1.ExecuteWithReturn?$expand=ErrorLogFile", Method.POST);
                var jsonParameters = JsonConvert.SerializeObject(executeProcessRequest);

                req.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);

                var result = JsonConvert.DeserializeObject<ProcessExecuteResult>(res.Content);

                if ((int)result.ProcessExecuteStatusCode == 0)
                {
                    return result;
                }

                // Error handling
                if (result.ErrorLogFile != null && !string.IsNullOrEmpty(result.ErrorLogFile.Filename))
                {
                    try
                    {
                        var errorFileContent = await GetErrorLog(result.ErrorLogFile.Filename);
                        result.ErrorLogFile.Content = errorFileContent;
                    }
                    catch (Exception exc)
                    {
                        result.ErrorLogFile.Content = string.Format("Unable to retrieve log file {0}: {1}", result.ErrorLogFile.Filename, exc.Message);
                    }
                }

                return result;

            }
            catch (APIException exc)
            {
                _logger.Error(exc, "Unable to execute TI process");
                throw exc;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Unable to execute TI process");
                throw new APIException("Error executing a process", exc);
            }
        }

        /// <summary>
        /// Returns the error log as string.
        /// </summary>
        /// <param name="errorLogName"></param>
        /// <returns></returns>
        public async Task<string> GetErrorLog(string errorLogName)
        {
            try
            {
                // The log name goes into the path as given, without MemberHelper.EscapeURLName,
                // and the content is returned as raw text.
                var req = new RestRequest("ErrorLogFiles('" + errorLogName + "')/Content", Method.GET);
                var res = await ExecuteAsync(req);
                return res.Content;
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error getting a log file", exc);
            }
        }

        /// <summary>
        /// Close a TM1 cellset by deleting it
        /// </summary>
        /// <param name="id"></param>
        public async void CellsetDelete(string id)
        {
            // async void, so callers cannot await it, and it never throws. An empty id is ignored,
            // and failures are only logged. The same sandbox parameter as the queries is sent.
            if (String.IsNullOrEmpty(id))
            {
                return;
            }
            try
            {
                var req = new RestRequest("Cellsets('" + id + "')", Method.DELETE);
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                await ExecuteAsync(req);
            }
            catch (APIException exc)
            {                
                _logger.Error(exc, "Error deleting cellset");
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error deleting cellset");
            }
        }


        /// <summary>
        /// Loads the configuration and cubes info
        /// </summary>
        public async Task Load()
        {
            // Order matters: configuration first, then cubes. Each step takes the static semaphore
            // on its own.
            _logger.Debug("Loading instance configuration");
            await this.Configuration();

            _logger.Debug("Loading instance cubes");
            await this.LoadCubes();

        }

        /// <summary>
        /// Gets the instance configuration
        /// </summary>
        /// <returns></returns>
        public async Task<Configuration> Configuration()
        {
            // Once loaded, the configuration is returned from memory on every later call, so a
            // repeat Login does not fetch it again.
            if (_configuration != null)
            {
                _logger.Debug("Configuration already exists. Returning stored configuration.");
                return _configuration;
            }

            _logger.Debug("Configuration await semaphore");
            // The static semaphore makes concurrent first calls, from this instance or any other,
            // send their requests one at a time.
            await _semaphoreSlim.WaitAsync();
            _logger.Debug("Configuration await semaphore completed");

            try
            {
                _logger.Debug("Creating request to get instance configuration");
                var req = new RestRequest("Configuration?$select=*", Method.GET);
                var res = await ExecuteAsync(req);
                _logger.Debug("Configuration request completed. Status: {0}", res.StatusCode);
                _configuration = JsonConvert.DeserializeObject<Configuration>(res.Content);
                return _configuration;
            }
            catch (APIException exc)
            {
                _logger.Error("Confiugration request API Exception for {0}: {1}. {2}", Name, exc.Message, DescribeAuthState());
                throw exc;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error getting TM1 cubes for {0}", Name);
                throw new APIException(string.Format("Error getting TM1 cubes for {0}", Name), exc);
            }
            finally
            {
                _logger.Debug("Configuration semaphore release");
                _semaphoreSlim.Release();
            }
        }

        public async Task<string> GetHierarchyAttributeType(string dimension, string hierarchy, string attribute)
        {
            // Returns the Type of one element attribute, fetching and caching the hierarchy's
            // attribute list on first use. Cached names pass through
            // MemberHelper.RemoveWhiteSpace, while attribute is compared with them as given,
            // ignoring case. The caller must therefore pass the name in that same form. A missing
            // attribute throws a plain Exception that suggests refreshing.
            var dimensionHierarchy = dimension + hierarchy;
            string attributeType = null;

            if (!_dimensionHierarchyAttributes.ContainsKey(dimensionHierarchy))
            {
                var hierarchyAttributes = await GetHierarchyAttributes(dimension, hierarchy);

                for (var i = 0; i < hierarchyAttributes.Count(); i++)
                {
                    hierarchyAttributes[i].Name = MemberHelper.RemoveWhiteSpace(hierarchyAttributes[i].Name);
                }

                // If two calls race, TryAdd keeps whichever list was stored first, and the lookup
                // below reads the stored list.
                _dimensionHierarchyAttributes.TryAdd(dimensionHierarchy, hierarchyAttributes);

                var hierarchyAttribute = _dimensionHierarchyAttributes[dimensionHierarchy].Find(x => x.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase));

                if (hierarchyAttribute == null)
                {
                    throw new Exception(string.Format("Unable to find attribute: {0}. Try to refresh TM1 objects in Slice.", attribute));
                }

                attributeType = hierarchyAttribute.Type;
            }
            else
            {
                var hierarchyAttribute = _dimensionHierarchyAttributes[dimensionHierarchy].Find(x => x.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase));

                if (hierarchyAttribute == null)
                {
                    throw new Exception(string.Format("Unable to find attribute: {0}. Try to refresh TM1 objects in Slice.", attribute));
                }

                attributeType = hierarchyAttribute.Type;
            }

            return attributeType;
        }

        public void ClearDimensionHierarchyAttributesCache()
        {
            _dimensionHierarchyAttributes.Clear();
        }

        /// <summary>
        /// Clears the instance cube cache.
        /// </summary>
        public void ClearCubesCache()
        {
            // Empties only the cube cache. Dimension name lists already in _cubeDimensionsCache
            // are kept, so CubeDimensions keeps returning them.
            _cubeCache.Clear();
        }

        /// <summary>
        /// Gets list of cubes on server instance and store them in local variable _cubes
        /// </summary>
        public async Task<Cube[]> LoadCubes()
        {
            // Returns the cached cubes when any are held. Otherwise it fetches every cube with its
            // dimensions, their hierarchies and default members, and rebuilds the cache. A first
            // dimension named Sandboxes is counted out: a cube with Sandboxes, Region and Month
            // gets DimensionCount 2 and HasSandboxDimension true. Two cubes whose names differ
            // only in case make Add throw, which is reported as an APIException.
            if (_cubeCache.Count() > 0)
            {
                return _cubeCache.Values.ToArray();
            }

            _logger.Debug("No cache");
            await _semaphoreSlim.WaitAsync();

            try
            {
                var req = new RestRequest("Cubes", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$select", "Name,LastDataUpdate,LastSchemaUpdate");
                req.AddQueryParameter("$expand", "Dimensions($select=Name;$expand=Hierarchies($select=Name),DefaultHierarchy($select=Name;$expand=DefaultMember($select=Name)))");

                var res = await ExecuteAsync(req);                
                var listResult = JsonConvert.DeserializeObject<ListResult<Cube>>(res.Content);

                // Cleared again just before filling, so the cache holds exactly the list from this
                // reply.
                _cubeCache.Clear();
                foreach (var cube in listResult.Value)
                {
                    cube.DimensionCount = cube.Dimensions.Length;
                    if (cube.DimensionCount > 0 && cube.Dimensions[0].Name == "Sandboxes")
                    {
                        cube.HasSandboxDimension = true;
                        cube.DimensionCount--;
                    }
                    
                    _cubeCache.Add(cube.Name, cube);
                }
                
                return listResult.Value;
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error getting TM1 cubes for {0}", Name);
                throw new APIException(string.Format("Error getting TM1 cubes for {0}", Name), exc);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns an array with the dimension names on a given a Cube
        /// </summary>
        /// <param name="cubeName">Name of the cube</param>
        /// <returns>String array with Dimension names</returns>
        public string[] CubeDimensions(string cubeName)
        {
            // Returns the cube's dimension names without a leading Sandboxes dimension, so
            // Sandboxes, Region, Month give [Region, Month]. A lookup without the lock serves
            // cached names. On a miss the lookup is repeated under the static lock, and then the
            // names are built from _cubeCache. A cube missing from _cubeCache, for instance before
            // LoadCubes has run, raises an APIException asking for a refresh.
            if (_cubeDimensionsCache.TryGetValue(cubeName, out var dimensions))
            {
                return dimensions;
            }

            lock (_lock)
            {
                if (_cubeDimensionsCache.TryGetValue(cubeName, out dimensions))
                {
                    return dimensions;
                }

                if (_cubeCache.ContainsKey(cubeName))
                {
                    var list = new List<string>();
                    var cube = _cubeCache[cubeName];

                    for (int i = 0; i < cube.Dimensions.Length; i++)
                    {
                        var d = cube.Dimensions[i];

                        if (i == 0 && d.Name == "Sandboxes")
                        {
                            continue;
                        }
                        list.Add(d.Name);
                    }
                    dimensions = list.ToArray();

                    // GetOrAdd returns any array already stored, so every caller gets the same
                    // array.
                    dimensions = _cubeDimensionsCache.GetOrAdd(cubeName, dimensions);

                    _logger.Debug("Cached dims: {0}", String.Join(", ", dimensions));
                    return dimensions;
                }
            }

            throw new APIException(string.Format("{0} not found in server, refresh with Alt+F10 if it has been added", cubeName));
        }

        /// <summary>
        /// Gets the list of all processes names
        /// </summary>
        /// <returns></returns>
        public async Task<TIProcess[]> GetProcesses()
        {
            try
            {
                // Lists processes with their names and parameters. Never queued.
                var req = new RestRequest("Processes", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$select", "Name,Parameters");
                var res = await ExecuteAsync(req);
                var listResult = JsonConvert.DeserializeObject<ListResult<TIProcess>>(res.Content);
                return listResult.Value;
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error getting processes", exc);
            }
        }

        /// <summary>
        /// Gets a single process
        /// </summary>
        /// <returns></returns>
        public async Task<TIProcess> GetProcess(string name)
        {
            try
            {
                // The process name goes into the path as given, without EscapeURLName.
                var req = new RestRequest("Processes('" + name + "')", Method.GET);
                req.AddQueryParameter("$select", "Name,Parameters");
                var res = await ExecuteAsync(req);
                var processRes = JsonConvert.DeserializeObject<TIProcess>(res.Content);
                return processRes;

            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error getting a single process", exc);
            }
        }

        /// <summary>
        /// Returns a dictionay of Element attribute values
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetElementAttribute(string dimension, string hierarchy, string element)
        {
            try
            {
                // Reads all attribute values of one element as name–value text, possibly through
                // the queue, and copies them into a dictionary whose keys ignore case.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Attributes", Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                return new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(res.Content), StringComparer.OrdinalIgnoreCase);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting element attributes", exc);
            }
        }

        /// <summary>
        /// Downloads a file from the instance
        /// </summary>
        /// <param name="url"></param>
        /// <param name="path"></param>
        public void Download(string url, string path)
        {
            try
            {
                // url must be absolute, because it becomes a Uri. It is requested through RClient
                // with the Bearer header and cookies but without the session-context header. The
                // general catch also catches the status APIException below, so callers get it as
                // the inner exception of "Error downloading file".
                var req = new RestRequest(new Uri(url), Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                AddAuthorizationAndCookies(req);
                // Execute bypasses ResponseCheck and retries; an error status is raised instead of
                // writing its body to the path.
                var response = RClient.Execute(req);
                if (!response.IsSuccessful) throw new APIException((int)response.StatusCode, response.Content);
                var data = response.RawBytes;
                System.IO.File.WriteAllBytes(path, data);
            }
            catch (Exception exc)
            {
                throw new APIException("Error downloading file: " + url, exc);
            }
        }

        /// <summary>
        /// Triggers a $batch request
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="requests"></param>
        /// <returns></returns>
        public async Task<BatchResponses<Z>> Batch<T, Z>(List<BatchRequest<T>> requests)
        {
            // Sends requests built by the caller as one direct $batch, not through the queue, and
            // parses the reply as BatchResponses<Z>. Null fields are left out and the list is
            // wrapped as {"requests":[...]}. Inner urls must already suit the server version, as
            // BatchUpdateCubeCells and GetElementsPrincipalNames arrange.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();

                var req = new RestRequest("$batch", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                var jsonParameters = JsonConvert.SerializeObject(requests, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                jsonParameters = string.Format("{{\"requests\":{0}}}", jsonParameters);
                req.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);
                _logger.Debug("Batch. Executed $batch in {0}ms", watch.ElapsedMilliseconds);

                return JsonConvert.DeserializeObject<BatchResponses<Z>>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing $batch request", exc);
            }
            finally
            {
                watch.Stop();
            }
        }

        /// <summary>
        /// Triggers a $batch request
        /// </summary>
        /// <typeparam name="Z"></typeparam>
        /// <param name="requestsBody"></param>
        /// <returns></returns>
        private async Task<BatchResponses<Z>> Batch<Z>(string requestsBody)
        {
            // Takes a body that ExecuteBatch has already assembled. It also sets an empty Accept
            // header on the outer request.
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();

                var req = new RestRequest("$batch", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddParameter("application/json", requestsBody, ParameterType.RequestBody);
                req.AddHeader("Accept", "");

                var res = await ExecuteAsync(req);
                _logger.Debug("Batch. Executed $batch in {0}ms", watch.ElapsedMilliseconds);

                return JsonConvert.DeserializeObject<BatchResponses<Z>>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Batch. Error executing $batch request", exc);
            }
            finally
            {
                watch.Stop();
            }
        }


        /// <summary>
        /// Posts a value to a Cube Cell using a $batch request
        /// </summary>
        /// <param name="dbs"></param>
        public async Task<BatchResponses<ResponseBody>> BatchUpdateCubeCells<T>(List<IDB> dbs)
        {
            // Builds one tm1.Update request per cell, with ids "0", "1" and so on, all aimed at
            // the cube of the first entry, and sends them in one $batch. An empty list returns
            // null without sending anything. Servers at 12.2 or newer take a path relative to the
            // instance; older ones need the /api/v1/ prefix. The sandbox is appended to each url
            // as ?!sandbox=name without escaping.
            if (dbs.Count == 0)
            {
                return null;
            }

            var cube = dbs[0].Cube;

            List<BatchRequest<TM1CellUpdateRequest>> list = new List<BatchRequest<TM1CellUpdateRequest>>();
            for (int i = 0; i < dbs.Count; i++)
            {
                var br = new BatchRequest<TM1CellUpdateRequest>();

                var cellsPayload = new TM1CellUpdateRequest();

                var tuple = new TM1Tuple();
                tuple.Tuple = new List<string>();

                foreach (var tupleElement in dbs[i].Tuple)
                {
                    tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(tupleElement.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(tupleElement.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(tupleElement.Element) + "')");
                }

                cellsPayload.Cells = new List<TM1Tuple>();
                cellsPayload.Cells.Add(tuple);
                cellsPayload.Value = dbs[i].Value.ToString();
                br.body = cellsPayload;

                br.method = "POST";

                if (VersionComparison("12.2") >= 0)
                {
                    br.url = "Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update";
                }
                else
                {
                    br.url = "/api/v1/Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update";
                }

                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    br.url = br.url + string.Format("?!sandbox={0}", Sandbox);
                }

                br.id = i.ToString();

                list.Add(br);
            }

            try
            {
                var result = await this.Batch<TM1CellUpdateRequest, ResponseBody>(list);
                return result;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error updating a cell value", exc);
            }
        }

        /// <summary>
        /// Active user object
        /// </summary>
        public async Task<User> ActiveUser()
        {
            try
            {
                // Returns the user of the current session. Never queued.
                var req = new RestRequest("ActiveUser", Method.GET);
                var res = await ExecuteAsync(req);
                return JsonConvert.DeserializeObject<User>(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error getting active user", exc);
            }
        }

        /// <summary>
        /// Reads every cell property plus the drill-through scripts for the MDX. When the reply has
        /// no cells it returns null and logs the MDX length, or the truncated text at trace level.
        /// On a failure other than APIException, the full MDX goes into the exception message.
        /// </summary>
        public async Task<MDXResult> GetCellProperties(string MDX)
        {
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$expand", "Cells($select=*,DrillthroughScripts)");
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                req.AddJsonBody(new { MDX = MDX });
                var res = await ExecuteAsync(req);
                var mDXResult = JsonConvert.DeserializeObject<MDXResult>(res.Content);

                if (mDXResult.Cells == null)
                {
                    _logger.Info("GetCellProperties returned no results. MdxLength:{0}", MDX == null ? 0 : MDX.Length);
                    if (_logger.IsTraceEnabled)
                    {
                        _logger.Trace("GetCellProperties MDX:{0}", TruncateForTrace(MDX));
                    }
                    return null;
                }

                watch.Stop();
                _logger.Debug("GetCellProperties completed in {0}ms. MdxLength:{1}", watch.ElapsedMilliseconds, MDX == null ? 0 : MDX.Length);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("GetCellProperties MDX:{0}", TruncateForTrace(MDX));
                }
                return mDXResult;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing MDX:" + MDX, exc);
            }
        }

        /// <summary>
        /// Downloads Application to a given path
        /// </summary>
        /// <param name="url"></param>
        /// <param name="path">Full path egC:\folder\name.blob</param>
        public void DownloadApplication(string url, string path)
        {
            try
            {
                // Fetches url + "/Document/Content" as raw bytes and writes them to path,
                // replacing any existing file. The status APIException is wrapped the same way as
                // in Download.
                var req = new RestRequest(url + "/Document/Content", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                AddAuthorizationAndCookies(req);
                var response = RClient.Execute(req);
                if (!response.IsSuccessful) throw new APIException((int)response.StatusCode, response.Content);
                var data = response.RawBytes;
                System.IO.File.WriteAllBytes(path, data);
            }
            catch (Exception exc)
            {
                throw new APIException("Error downloading file: " + url, exc);
            }
        }

        /// <summary>
        /// Gets the document metadata of an application
        /// </summary>
        /// <param name="url"></param>
        public async Task<Document> GetApplicationMetadata(string url)
        {
            try
            {
                var req = new RestRequest(url + "/Document", Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Document>(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting application metadata", exc);
            }
        }

        /// <summary>
        /// Get TM1 applications
        /// </summary>
        /// <returns></returns>
        public async Task<Content> GetApplications()
        {
            // Fetches the whole application tree in one request by nesting $expand clauses.
            int maxLevels = 10;

            string strURL = "/Contents('Applications')?$select=ID,Name&$expand=tm1.Folder/Contents";
            // Opens nine nested option groups, so Contents is expanded ten folder levels below the
            // root.
            for (int level = 0; level < maxLevels - 1; level++)
            {
                strURL += "($select=ID,Name;$expand=tm1.Folder/Contents";
            }
            // Each pass closes one group and adds a PrivateContents expand beside it, nested level
            // times. The first pass adds a single-level PrivateContents near the bottom of the
            // tree, and the last adds one at the root nested nine levels deep. After nine passes
            // every opened parenthesis is closed.
            for (int level = 0; level < maxLevels - 1; level++)
            {
                strURL += "),tm1.Folder/PrivateContents";
                for (int level2 = 0; level2 < level; level2++)
                {
                    strURL += "($select=ID,Name;$expand=tm1.Folder/PrivateContents";
                }
                for (int level2 = 0; level2 < level; level2++)
                {
                    strURL += ")";
                }
            }

            try
            {
                var req = new RestRequest(strURL, Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting TM1 applications", exc);
            }
        }

        /// <summary>
        /// Get TM1 application document
        /// </summary>
        /// <returns></returns>
        public async Task<Content> GetApplication(string[] applicationPathArray)
        {
            // Builds the path from folder names, adding .blob to the last one, and expands its
            // Document. Names are not escaped. Example: ["Finance", "Budget"] gives
            // /Contents('Finance')/Contents('Budget.blob')?$expand=Document.
            string strURL = "";
            for (int i = 0; i < applicationPathArray.Length; i++)
            {
                if (i < applicationPathArray.Length - 1)
                {
                    strURL += $"/Contents('{applicationPathArray[i]}')";
                }
                else
                {
                    strURL += $"/Contents('{applicationPathArray[i]}.blob')";
                }
            }
            strURL += "?$expand=Document";


            try
            {
                var req = new RestRequest(strURL, Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException("Error getting TM1 application document", exc);
            }
        }

        /// <summary>
        /// Get TM1 applications
        /// </summary>
        /// <returns></returns>
        public async Task<Content> GetApplications(string[] applicationPathArray)
        {
            // Lists the folder at the given path, nesting Contents expands nine levels below it
            // and asking for the Document ID of each document reference at every level. Path
            // segments are not escaped.
            string strURL = "";
            try
            {
                foreach (string path in applicationPathArray)
                {
                    strURL += $"/Contents('{path}')";
                }
                strURL += "?$select=ID,Name&$expand=tm1.Folder/Contents";
            }
            catch (Exception exc)
            {
                // Only a null array reaches this catch, thrown by the foreach.
                throw new APIException("Error building application URL.", exc);
            }

            int maxLevels = 10;
            for (int level = 0; level < maxLevels - 1; level++)
            {
                strURL += "($select=ID,Name;$expand=tm1.DocumentReference/Document($select=ID);$expand=tm1.Folder/Contents";
            }
            for (int level = 0; level < maxLevels - 1; level++)
            {
                strURL += ")";
            }

            try
            {
                var req = new RestRequest(strURL, Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting TM1 applications", exc);
            }
        }

        /// <summary>
        /// Downloads an application file from the instance
        /// </summary>
        /// <param name="url"></param>
        public byte[] DownloadApplicationBytes(string url)
        {
            // Same request as DownloadApplication, but returns the bytes instead of writing a
            // file.
            try
            {
                var req = new RestRequest(url + "/Document/Content", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                AddAuthorizationAndCookies(req);
                var response = RClient.Execute(req);
                if (!response.IsSuccessful) throw new APIException((int)response.StatusCode, response.Content);
                var data = response.RawBytes;
                return data;
            }
            catch (Exception exc)
            {
                throw new APIException("Error downloading file: " + url, exc);
            }
        }

        /// <summary>
        /// Executes a drillthrough link and returns its scripts
        /// </summary>
        /// <returns></returns>
        public async Task<DrillthroughScript[]> ExecuteMDXDrillThrough(string drillThroughLink)
        {
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                // drillThroughLink is used as a resource relative to the instance. When a sandbox
                // is set, !sandbox is added.
                var req = new RestRequest(drillThroughLink, Method.GET);
                if (Sandbox != "[Base]" && !string.IsNullOrEmpty(Sandbox))
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }
                var res = await ExecuteAsync(req);
                var listResult = JsonConvert.DeserializeObject<ListResult<DrillthroughScript>>(res.Content);
                watch.Stop();
                _logger.Debug("ExecuteMDXDrillThrough completed in {0}ms. LinkLength:{1}", watch.ElapsedMilliseconds, drillThroughLink == null ? 0 : drillThroughLink.Length);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("ExecuteMDXDrillThrough link:{0}", TruncateForTrace(drillThroughLink));
                }
                return listResult.Value;

            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing ExecuteMDXDrillThrough.", exc);
            }
        }

        /// <summary>
        /// Checks if an element exists
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<string> CheckDimensionElement(string dimension, string hierarchy, string element)
        {
            // Returns null when the element exists and an error message otherwise; it never
            // throws. A queued reply arrives unchecked, so a status of 400 or more is read here as
            // an Error body. A direct call throws from ResponseCheck instead, and the catch
            // returns that exception's message.
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Name", Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                // No exception was thrown, but let's trigger a saftey check in case no exception was throw but the element wasn't found.
                if (res.StatusCode >= System.Net.HttpStatusCode.BadRequest)
                {
                    var result = JsonConvert.DeserializeObject<Error>(res.Content);
                    return result.Message;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        public async Task<Element> GetFirstElement(string dimension, string hierarchy)
        {
            try
            {
                // Returns the first element of the hierarchy, name only. An empty hierarchy makes
                // Value[0] throw, which is reported as an APIException.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements?$top=1&$select=Name", Method.GET);
                var res = await ExecuteAsync(req, batch: true);
                return JsonConvert.DeserializeObject<ListResult<Element>>(res.Content).Value[0];
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting first dimension ({0}:{1}) element", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Returns the element Index number);
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<Element> GetElementIndex(string dimension, string hierarchy, string element)
        {
            try
            {
                // Returns an Element with only Index filled in.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Index", Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                return JsonConvert.DeserializeObject<Element>(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting index of {0} element in dimension {1}:{2}", element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Returns the hierarchy size
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        public async Task<int> GetHierarchySize(string dimension, string hierarchy)
        {
            try
            {
                // Asks for the bare number as text and parses it. If the call was queued and
                // failed, the JSON error body fails int.Parse and is reported as an APIException
                // with the size message.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Cardinality/$value", Method.GET);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting size of {0}:{1}", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the number of levels in a hierarchy
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        public async Task<int> GetHierarchyLevelsNumber(string dimension, string hierarchy)
        {
            try
            {
                // Levels/$count returns the number of levels as plain text, which int.Parse reads.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Levels/$count", Method.GET);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting number of levels in {0}:{1}", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the element type
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<Element> GetElementType(string dimension, string hierarchy, string element)
        {
            try
            {
                // Only Type is selected, so the returned Element carries just that field.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Type", Method.GET);

                var res = await ExecuteAsync(req, batch: true);

                return JsonConvert.DeserializeObject<Element>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting type of {0} element in dimension {1}:{2}", element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Returns an element component
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public async Task<Element> GetElementComponent(string dimension, string hierarchy, string element, int index)
        {
            try
            {
                // index is 1-based: 1 gives $skip=0, the first child. An index past the last child
                // returns null. An index of 0 sends $skip=-1.
                var skip = (index - 1).ToString();

                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Components?$select=Name&$top=1&$skip=" + skip, Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                var resJSON = JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);
                if (resJSON.Value.Length == 0)
                {
                    return null;
                }
                else
                {
                    return resJSON.Value[0];
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting component #{0} of {1} element in dimension {2}:{3}", index.ToString(), element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the number of an element components
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<int> GetElementComponentsNumber(string dimension, string hierarchy, string element)
        {
            try
            {
                // Counts children through Components/$count as plain text.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Components/$count", Method.GET);

                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting number of components of {0} element in {1}:{2}", element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Checks if an element is a component of another
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="componentElement"></param>
        /// <param name="consolidatedElement"></param>
        /// <returns></returns>
        public async Task<bool> ElementIsComponent(string dimension, string hierarchy, string componentElement, string consolidatedElement)
        {
            try
            {
                // Matches the child name ignoring case, by lowering both sides: the filter applies
                // tolower to Name, and the given name is lowered here before escaping. Returns
                // true when at least one child matches.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(consolidatedElement) + "')/Components?$filter=tolower(Name) eq '" + MemberHelper.EscapeURLName(componentElement.ToLower()) + "'&$select=Name", Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                if (JsonConvert.DeserializeObject<ListResult<Element>>(res.Content).Value.Length != 0)
                {
                    return true;
                }

                return false;
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error checking {0} element is a component of {1} element in {2}:{3}", componentElement, consolidatedElement, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the level value of an element
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<int> GetElementLevel(string dimension, string hierarchy, string element)
        {
            try
            {
                // Level/$value returns the level as plain text.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Level/$value", Method.GET);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting level value of {0} element in {1}:{2}", element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Returns an element parent
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public async Task<Element> GetElementParent(string dimension, string hierarchy, string element, int index)
        {
            try
            {
                // Same 1-based paging as GetElementComponent, over Parents: index 2 gives $skip=1,
                // the second parent.
                var skip = (index - 1).ToString();

                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Parents?$select=Name&$top=1&$skip=" + skip, Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                var resJSON = JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);
                if (resJSON.Value.Length == 0)
                {
                    return null;
                }
                else
                {
                    return resJSON.Value[0];
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting parent #{0} of {1} element in dimension {2}:{3}", index.ToString(), element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the number of an element parents
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public async Task<int> GetElementParentsNumber(string dimension, string hierarchy, string element)
        {
            try
            {
                // Counts parents through Parents/$count as plain text.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Parents/$count", Method.GET);

                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting number of parents of {0} element in {1}:{2}", element, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Checks if an element is a component of another and returns its weight
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="componentElement"></param>
        /// <param name="consolidatedElement"></param>
        /// <returns></returns>
        public async Task<double> GetElementWeight(string dimension, string hierarchy, string componentElement, string consolidatedElement)
        {
            try
            {
                // Reads the edge from the consolidated element to the named child, matched
                // ignoring case, and returns its Weight. If no such edge exists, it throws an
                // APIException rather than returning 0.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(consolidatedElement) + "')/Edges?$filter=tolower(ComponentName) eq '" + MemberHelper.EscapeURLName(componentElement.ToLower()) + "'&$select=Weight", Method.GET);
                var res = await ExecuteAsync(req, batch: true);

                var resJSON = JsonConvert.DeserializeObject<ListResult<Edge>>(res.Content);
                if (resJSON.Value.Length != 0)
                {
                    return resJSON.Value[0].Weight;
                }
                else
                {
                    throw new APIException(string.Format("Error checking weight of {0} element in {1} element in {2}:{3}", componentElement, consolidatedElement, dimension, hierarchy));
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error checking {0} element is a component of {1} element in {2}:{3}", componentElement, consolidatedElement, dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Returns the size of a subset
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <param name="subset"></param>
        /// <returns></returns>
        public async Task<int> GetSubsetSize(string dimension, string hierarchy, string subset)
        {
            try
            {
                // Counts the subset's elements through $count as plain text.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Subsets('" + MemberHelper.EscapeURLName(subset) + "')/Elements/$count", Method.GET);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req, batch: true);

                return int.Parse(res.Content);
            }
            catch (APIException exc)
            {                
                throw exc;
            }
            catch (Exception exc)
            {                
                throw new APIException(string.Format("Error getting size of {0} subset in {1}:{2}", subset, dimension, hierarchy), exc);
            }
        }

        public async Task<SessionSubset> CreateSessionSet(string dimension, string hierarchy, string mdx, bool expandAbove, bool returnElements)
        {
            Stopwatch watch = new Stopwatch();
            try
            {
                watch.Start();
                RestRequest req = null;

                // Creates a session subset named sliceTemporarySubset from the MDX, passing
                // expandAbove as ExpandAbove. With returnElements, the reply also carries each
                // element's name, unique name, attributes and parent names. Never queued.
                if (returnElements)
                {
                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/tm1.CreateSessionSubset?$expand=Elements($expand=Parents($select=Name);$select=Name,UniqueName,Attributes)", Method.POST);
                }
                else
                {
                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/tm1.CreateSessionSubset", Method.POST);
                }
                
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddJsonBody(new { Body = new { Name = "sliceTemporarySubset", MDX = mdx, ExpandAbove = expandAbove }});

                var res = await ExecuteAsync(req);
                _logger.Debug("GetSessionSet. Response code:{0}. Message: {1}", res.StatusCode.ToString(), res.ErrorMessage);

                var sessionSubset = JsonConvert.DeserializeObject<SessionSubset>(res.Content);
                watch.Stop();
                _logger.Info("Executed GetSessionSet query in {0}ms", watch.ElapsedMilliseconds);
                return sessionSubset;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                
                throw new APIException("Error executing GetSessionSet", exc);
            }
        }

        /// <summary>
        /// Uploads a TM1 application to the server
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        public async Task<Content> CreateApplication(string path, string fileName)
        {
            Stopwatch watch = new Stopwatch();
            StringBuilder builder = new StringBuilder();

            try
            {
                // Splits the backslash path and adds every segment, the last one included, as a
                // folder under Contents('Applications'), then posts a new document into it.
                // Example: path Finance\Reports with fileName null posts to
                // Contents('Applications')/Contents('Finance')/Contents('Reports')/Contents with
                // ID Reports.blob and Name Reports.
                var pathSplited = path.Split(new[] { @"\" }, StringSplitOptions.None);
                var applicationType = "Applications";
                builder.AppendFormat("Contents('{0}')/", applicationType);
                for (int i = 0; i < pathSplited.Length; i++)
                {
                    builder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(pathSplited[i]));
                }
                builder.Append("Contents");

                if (fileName == null)
                {
                    fileName = pathSplited.Last();
                }
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing UploadApplication", exc);
            }

            try
            {
                watch.Start();
                
                var req = new RestRequest(builder.ToString(), Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                // The document ID is the file name plus ".blob", and the display Name is the bare
                // file name.
                var jsonParameters = JsonConvert.SerializeObject(new Dictionary<string, string> { { "@odata.type", "#ibm.tm1.api.v1.Document" }, { "ID", fileName + ".blob" }, { "Name", fileName } });
                req.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);
                // ExecuteAsync throws for every other error status, so this branch is reached only
                // by a 502 left after both passes. Its body is read as an Error to get the
                // message.
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }

                var tm1App = JsonConvert.DeserializeObject<Content>(res.Content);

                watch.Stop();
                _logger.Info("Executed UploadApplication query in {0}ms", watch.ElapsedMilliseconds);
                return tm1App;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing UploadApplication", exc);
            }
        }

        /// <summary>
        /// Uploads a TM1 application to the server
        /// </summary>
        /// <param name="node"></param>
        /// <param name="fileName"></param>
        public async Task<Content> CreateApplication(Content node, string fileName)
        {
            Stopwatch watch = new Stopwatch();
            StringBuilder builder = new StringBuilder();

            try
            {
                var applicationType = "Applications";
                builder.AppendFormat("Contents('{0}')", applicationType);

                // node.URL is appended directly after Contents('Applications') with no separator,
                // so it must carry its own leading slash. Private folders use PrivateContents
                // instead of Contents.
                builder.Append(node.URL);
                if (node.isPrivate)
                {
                    builder.Append("/PrivateContents");
                }
                else
                {
                    builder.Append("/Contents");
                }
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing UploadApplication", exc);
            }

            try
            {
                watch.Start();

                var req = new RestRequest(builder.ToString(), Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                var jsonParameters = JsonConvert.SerializeObject(new Dictionary<string, string> { { "@odata.type", "#ibm.tm1.api.v1.Document" }, { "ID", fileName + ".blob" }, { "Name", fileName } });
                req.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }

                var tm1App = JsonConvert.DeserializeObject<Content>(res.Content);

                watch.Stop();
                _logger.Info("Executed UploadApplication query in {0}ms", watch.ElapsedMilliseconds);
                return tm1App;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing UploadApplication", exc);
            }
        }

        public async Task<Content> RenameApplication(string url, string newName)
        {
            try
            {

                // Posts the new Name to url, which is used as the resource path exactly as given.
                var req = new RestRequest(url.ToString(), Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                var jsonParameters = JsonConvert.SerializeObject(new { Name = newName });
                req.AddParameter("application/json", jsonParameters, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }

                var tm1App = JsonConvert.DeserializeObject<Content>(res.Content);

                return tm1App;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing RenameApplication", exc);
            }
        }

        /// <summary>
        /// Deletes a TM1 appliction by URL
        /// </summary>
        /// <param name="applicationUrl"></param>
        public async Task DeleteApplication2(string applicationUrl)
        {
            try
            {
                // Deletes whatever applicationUrl points to, taken as a resource path relative to
                // the instance.
                var req = new RestRequest(applicationUrl, Method.DELETE);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("DeleteApplication2. Error deleting TM1 application", exc);
            }
        }

        /// <summary>
        /// Deletes an application from the instance
        /// </summary>
        /// <param name="applicationPath"></param>
        public async Task DeleteApplication(string applicationPath)
        {
            var builder = new StringBuilder();
            try
            {
                // Turns a backslash path into Contents segments and drops the final slash. Unlike
                // CreateApplication, it adds no Contents('Applications') prefix, so the path must
                // include its root. Example: Applications\Finance\Budget.blob gives
                // Contents('Applications')/Contents('Finance')/Contents('Budget.blob').
                var pathSplited = applicationPath.Split(new[] { @"\" }, StringSplitOptions.None);
                for (int i = 0; i < pathSplited.Length; i++)
                {
                    builder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(pathSplited[i]));
                }
                if (builder.ToString().EndsWith("/"))
                {
                    builder.Remove(builder.Length - 1, 1);
                }
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing DeleteApplication", exc);
            }

            try
            {
                var req = new RestRequest(builder.ToString(), Method.DELETE);
                req.AddHeader("Accept", "text/plain");
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error deleting TM1 application", exc);
            }
        }

        /// <summary>
        /// Updates the content of an application document
        /// </summary>
        /// <param name="application"></param>
        /// <param name="name"></param>
        /// <param name="data"></param>
        public async Task UpdateApplication(Content application, string name, byte[] data)
        {
            var sb = new StringBuilder();
            try
            {
                // If a URL isn't specified generate it based on the blob path from the root node: b.Path
                if (string.IsNullOrEmpty(application.URL))
                {
                    // With no URL, the path is rebuilt from application.Path. The last segment
                    // gets .blob only when no name is given; otherwise it stays a folder and
                    // name.blob is added under it. Example: Path Finance\Budget with no name gives
                    // Contents('Applications')/Contents('Finance')/Contents('Budget.blob')/Document/Content,
                    // and with name Plan the end becomes
                    // Contents('Budget')/Contents('Plan.blob')/Document/Content.
                    var pathSplited = application.Path.Split(new[] { @"\" }, StringSplitOptions.None);
                    var applicationType = "Applications";
                    sb.AppendFormat("Contents('{0}')/", applicationType);
                    for (int i = 0; i < pathSplited.Length; i++)
                    {
                        if (i == pathSplited.Length - 1 && name == null)
                        {
                            sb.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(pathSplited[i] + ".blob"));
                        }
                        else
                        {
                            sb.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(pathSplited[i]));
                        }
                    }

                    if (name != null)
                    {
                        sb.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(name + ".blob"));
                    }
                    else
                    {
                        name = application.Name;
                    }
                    sb.Append("Document/Content");
                }
                else
                {
                    // With a URL, a new name goes under PrivateContents or Contents, chosen by
                    // isPrivate. With no name, the URL itself is taken as the document and
                    // /Document/Content is added.
                    var applicationType = "Applications";
                    sb.AppendFormat("Contents('{0}')", applicationType);
                    sb.Append(application.URL);
                    if (name != null)
                    {
                        //Have to check if document is in a private folder or not
                        if (application.isPrivate)
                        {
                            sb.AppendFormat("/PrivateContents('{0}')/", MemberHelper.EscapeURLName(name + ".blob"));
                        }
                        else
                        {
                            sb.AppendFormat("/Contents('{0}')/", MemberHelper.EscapeURLName(name + ".blob"));
                        }
                    }
                    else
                    {
                        sb.Append("/");
                        name = application.Name;
                    }
                    sb.Append("Document/Content");
                }
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing PatchApplication", exc);
            }

            try
            {
                // PATCH sends the bytes as application/octet-stream to replace the document's
                // content.
                var req = new RestRequest(sb.ToString(), Method.PATCH);
                req.AddParameter("application/octet-stream", data, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error deleting TM1 application", exc);
            }
        }

        /// <summary>
        /// Updates the content of an application document
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        public async Task UpdateApplication(string url, byte[] data)
        {
            // url must point at the document itself, because /Document/Content is appended here.
            url = url + "/Document/Content";

            try
            {
                var req = new RestRequest(url.ToString(), Method.PATCH);
                req.AddParameter("application/octet-stream", data, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error deleting TM1 application", exc);
            }
        }

        /// <summary>
        /// Gets sandboxes
        /// </summary>
        /// <returns></returns>
        public async Task<Sandbox[]> GetSandboxes()
        {
            try
            {
                var req = new RestRequest("Sandboxes", Method.GET);
                var res = await ExecuteAsync(req);
                return JsonConvert.DeserializeObject<ListResult<Sandbox>>(res.Content).Value;

            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting a list of sandboxes", exc);
            }
        }

        /// <summary>
        /// Creates a sandbox
        /// </summary>
        /// <param name="name"></param>
        public async Task CreateSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                // The new sandbox is created with Active set to true. The status test below only
                // matters for a 502 left after both passes, since other error statuses throw
                // earlier.
                req.AddJsonBody(new { Name = name, Active = true });
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Error executing CreateSandbox");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing CreateSandbox", exc);
            }
        }

        /// <summary>
        /// Deletes a sandbox
        /// </summary>
        /// <param name="name"></param>
        public async Task DeleteSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')", Method.DELETE);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Error executing DeleteSandbox");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing DeleteSandbox", exc);
            }
        }

        /// <summary>
        /// Merges (publishes) a sandbox
        /// </summary>
        /// <param name="sourceSandbox"></param>
        /// <param name="targetSandbox"></param>
        public async Task MergeSandbox(string sourceSandbox, string targetSandbox)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(sourceSandbox) + "')/tm1.Merge", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                // The target is written as an entity reference, so a target named Plan is sent as
                // Target Sandboxes('Plan').
                var body = JsonConvert.SerializeObject(new SandboxMergeRequest { Target = string.Format("Sandboxes('{0}')", MemberHelper.EscapeURLName(targetSandbox))});
                req.AddParameter("application/json", body, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Error executing MergeSandbox");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing MergeSandbox", exc);
            }
        }

        /// <summary>
        /// Discards all changes in a sandbox
        /// </summary>
        /// <param name="name"></param>
        public async Task ResetSandbox(string name)
        {
            try
            {
                // Posts an empty JSON object to tm1.DiscardChanges. The error text calls this
                // DiscardSandbox.
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')/tm1.DiscardChanges", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddParameter("application/json", "{}", ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Error executing DiscardSandbox");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing DiscardSandbox", exc);
            }
        }

        /// <summary>
        /// Publishes a sandbox owned by another user
        /// </summary>
        /// <param name="name"></param>
        public async Task PublishSandbox(string name)
        {
            try
            {
                // Same shape as ResetSandbox, but calls tm1.Publish.
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')/tm1.Publish", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddParameter("application/json", "{}", ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Error executing PublishSandbox");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error executing PublishSandbox", exc);
            }
        }

        /// <summary>
        /// Gets a native view
        /// </summary>
        /// <returns></returns>
        public async Task<NativeView> GetNativeView(string cube, string view, bool privateView)
        {
            try
            {
                // Private views are read from PrivateViews and shared ones from Views. The expand
                // pulls each row, column and title subset with its hierarchy and dimension names,
                // elements, expression and alias, plus the selected title element.
                var type = "Views";
                if (privateView)
                {
                    type = "PrivateViews";
                }

                var req = new RestRequest(String.Format("Cubes('{0}')/{1}('{2}')?$expand=tm1.NativeView/Rows/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name, Alias),tm1.NativeView/Columns/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name,Alias), tm1.NativeView/Titles/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name,Alias), tm1.NativeView/Titles/Selected($select=Name)", MemberHelper.EscapeURLName(cube), type, MemberHelper.EscapeURLName(view)), Method.GET);
                var res = await ExecuteAsync(req);
                return JsonConvert.DeserializeObject<NativeView>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting native view", exc);
            }
        }

        /// <summary>
        /// Gets the views of a cube
        /// </summary>
        /// <returns></returns>
        public async Task<View[]> GetViews(string cube, bool privateViews)
        {
            try
            {
                var type = "Views";
                if (privateViews)
                {
                    type = "PrivateViews";
                }

                // Lists the cube's views from Views or PrivateViews, as chosen.
                var req = new RestRequest(String.Format("Cubes('{0}')/{1}", MemberHelper.EscapeURLName(cube), type), Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<ListResult<View>>(res.Content).Value;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting cube views", exc);
            }
        }

        /// <summary>
        /// Gets a annotation by ID
        /// </summary>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetCellAnnotationById(string cube, string id)
        {
            try
            {
                // Finds annotations whose ID ends with the given text, which is inserted into the
                // filter as it is. Returns the first match as raw name–value pairs; no match
                // throws.
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/Annotations?$filter=endswith(ID,'" + id + "')", Method.GET);
                var res = await ExecuteAsync(req);
                var anns = JsonConvert.DeserializeObject<ListResult<Dictionary<string, string>>>(res.Content);
                if (anns.Value.Length != 0)
                {
                    return anns.Value[0];
                }
                else
                {
                    throw new APIException(string.Format("Error getting annotation from cube:{0} by ID: {1}", cube, id));
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting annotation from cube:{0} by ID: {1}", cube, id), exc);
            }
        }

        /// <summary>
        /// Deletes a annotation
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task DeleteCellAnnotation(string id)
        {
            try
            {
                var req = new RestRequest("Annotations('" + MemberHelper.EscapeURLName(id) + "')", Method.DELETE);
                var res = await ExecuteAsync(req);

                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(string.Format("Error deleting annotation:{0}", id));
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error deleting annotation:{0}", id), exc);
            }
        }

        /// <summary>
        /// Updates the comment of an annotation
        /// </summary>
        /// <returns></returns>
        public async Task<Annotation> UpdateCellAnnotation(string id, string note)
        {
            try
            {
                // Replaces only CommentValue and returns the updated annotation.
                var req = new RestRequest("Annotations('" + MemberHelper.EscapeURLName(id) + "')", Method.PATCH);
                req.AddJsonBody(new { CommentValue = note });

                var res = await ExecuteAsync(req);

                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(string.Format("Error updating annotation:{0}", id));
                }

                return JsonConvert.DeserializeObject<Annotation>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error updating annotation:{0}", id), exc);
            }
        }

        /// <summary>
        /// Creates a annotation
        /// </summary>
        /// <param name="dbFormula"></param>
        /// <param name="note"></param>
        public async Task<Annotation> CreateCellAnnotation(IDB dbFormula, string note)
        {
            Annotation ann = null;

            // Builds the annotation from the cell address: one Members path per tuple member goes
            // into DimensionalContext, and the element names joined by commas become
            // CommentLocation, so North and Jan give "North,Jan". If the post fails with 404,
            // CreateAnnotationCube first registers the cube as an annotation context value, and
            // the same request is sent once more.
            var annotation = new TM1CellAnnotationCreateRequest();
            // The doubled brace in the format string produces a single }, matching the '}Cubes'
            // facet used by CreateAnnotationCube.
            annotation.ApplicationContext.Add(string.Format("ApplicationContextFacets('}}Cubes') / Values('{0}')", dbFormula.Cube));
            annotation.CommentValue = note;
            annotation.ObjectName = dbFormula.Cube;
            annotation.CommentLocation = "";

            foreach (var tupleElement in dbFormula.Tuple)
            {
                annotation.DimensionalContext.Add(string.Format("Dimensions('{0}')/Hierarchies('{1}')/Members('{2}')", MemberHelper.EscapeURLName(tupleElement.Dimension), MemberHelper.EscapeURLName(tupleElement.Hierarchy), MemberHelper.EscapeURLName(tupleElement.Element)));
                annotation.CommentLocation += (string.Format("{0},", tupleElement.Element));
            }

            // Removes the trailing comma left by the loop. An empty tuple leaves CommentLocation
            // empty.
            if (annotation.CommentLocation.EndsWith(","))
            {
                annotation.CommentLocation = annotation.CommentLocation.Remove(annotation.CommentLocation.Length - 1, 1);
            }

            RestRequest req = new RestRequest();
            try
            {
                req = new RestRequest("Annotations", Method.POST);
                var putData = JsonConvert.SerializeObject(annotation);
                req.AddParameter("application/json", putData, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);

                // Check if cube is missing. If it is, let's create it and try adding
                // the annotation again.
                if ((int)res.StatusCode >= 400 && res.StatusCode != HttpStatusCode.NotFound)
                {
                    throw new APIException("Error creating annotation");
                }

                if (res.StatusCode == HttpStatusCode.NotFound)
                {
                    await CreateAnnotationCube(dbFormula.Cube);
                    var resRetry = await ExecuteAsync(req);
                    if ((int)resRetry.StatusCode >= 400)
                    {
                        throw new APIException("Error creating annotation");
                    }
                    ann = JsonConvert.DeserializeObject<Annotation>(resRetry.Content);
                }
                else
                {
                    ann = JsonConvert.DeserializeObject<Annotation>(res.Content);
                }
            }
            catch (APIException exc)
            {
                // An APIException whose StatusCode is 404 leads to the same create-and-resend
                // step. Any failure during that step is wrapped, and other APIExceptions are
                // rethrown unchanged.
                if (exc.StatusCode == 404)
                {
                    // Annotation cube probably not present. Let's try to create it.
                    try
                    {
                        await CreateAnnotationCube(dbFormula.Cube);
                        var res = await ExecuteAsync(req);
                        if ((int)res.StatusCode >= 400)
                        {
                            throw new APIException("Error creating annotation");
                        }

                        ann = JsonConvert.DeserializeObject<Annotation>(res.Content);

                    }
                    catch (Exception exc2)
                    {
                        throw new APIException("Error creating annotation", exc2);
                    }
                }
                else
                {
                    throw exc;
                }
            }
            catch (Exception exc)
            {
                throw new APIException("Error creating annotation", exc);
            }

            return ann;
        }

        /// <summary>
        /// Creates an annotation cube if not already there.
        /// </summary>
        /// <param name="cube"></param>
        public async Task CreateAnnotationCube(string cube)
        {
            try
            {
                // Registers the cube name as a value of the '}Cubes' application context facet,
                // which annotations on that cube refer to.
                var req = new RestRequest("ApplicationContextFacets('}Cubes')/Values", Method.POST);
                req.AddJsonBody(new { Name = cube });
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException(string.Format("Error creating annotation cube:{0}", cube));
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error creating annotation cube:{0}", cube), exc);
            }
        }

        /// <summary>
        /// Gets principal name of elements
        /// </summary>
        /// <returns></returns>
        public async Task<BatchResponses<T>> GetElementsPrincipalNames<T>(List<IMember> members)
        {
            try
            {
                // Sends one GET per member in a single $batch, with ids "0" upward in list order,
                // each selecting only the element Name. The replies are parsed as T.
                List<BatchRequest<string>> list = new List<BatchRequest<string>>();

                for (var i = 0; i < members.Count; i++)
                {
                    var br = new BatchRequest<string>();
                    
                    br.method = "GET";
                    // From 12.2 on, the inner url is relative to the instance; older servers need
                    // the /api/v1/ prefix.
                    if (VersionComparison("12.2") >= 0)
                    {
                        br.url = string.Format("Dimensions('{0}')/Hierarchies('{1}')/Elements('{2}')?$select=Name", MemberHelper.EscapeURLName(members[i].Dimension), MemberHelper.EscapeURLName(members[i].Hierarchy), MemberHelper.EscapeURLName(members[i].Element));
                    }
                    else
                    {
                        br.url = String.Format("/api/v1/Dimensions('{0}')/Hierarchies('{1}')/Elements('{2}')?$select=Name", MemberHelper.EscapeURLName(members[i].Dimension), MemberHelper.EscapeURLName(members[i].Hierarchy), MemberHelper.EscapeURLName(members[i].Element));
                    }

                    br.id = i.ToString();

                    list.Add(br);
                }

                var result = await this.Batch<string, T>(list);

                return result;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting principal names", exc);
            }
        }

        public async Task<Annotation[]> GetCellAnnotations(IDB dbFormula)
        {
            try
            {
                // Resolves each tuple member's name through a $batch, then asks for the cube's
                // annotations whose DimensionalContext contains every one of those names. Example
                // for North and Jan: $filter=DimensionalContext/any(d:d/Name eq 'North' ) and
                // DimensionalContext/any(d:d/Name eq 'Jan' ). No match throws an APIException
                // instead of returning an empty array.
                BatchResponses<Element> res = await this.GetElementsPrincipalNames<Element>(dbFormula.Tuple.ToList<IMember>());

                var strFilter = new StringBuilder();
                strFilter.AppendFormat("Cubes('{0}')/Annotations?$filter=", MemberHelper.EscapeURLName(dbFormula.Cube));

                foreach (Response<Element> response in res.responses)
                {
                    var elementName = response.body.Name;

                    strFilter.AppendFormat("DimensionalContext/any(d:d/Name eq '{0}' ) and ", MemberHelper.EscapeURLName(elementName));
                }

                // Removes the final " and " (five characters) left by the loop.
                if (strFilter.ToString().EndsWith(" and "))
                {
                    strFilter.Remove(strFilter.Length - 5, 5);
                }

                var req = new RestRequest(strFilter.ToString(), Method.GET);
                var res2 = await ExecuteAsync(req);

                var listResult = JsonConvert.DeserializeObject<ListResult<Annotation>>(res2.Content);

                if (listResult.Value.Length != 0)
                {
                    return listResult.Value;
                }
                else
                {
                    throw new APIException("Error getting annotations");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting annotation", exc);
            }
        }

        /// <summary>
        /// Gets hierarchy DefaultMember
        /// </summary>
        /// <returns></returns>
        public async Task<Member> GetDefaultHierarchyMember(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/DefaultMember", Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Member>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error getting default member of {0}:{1}", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Closes the session
        /// </summary>
        /// <returns></returns>
        public async Task CloseSession()
        {

            try
            {
                // Posts an empty JSON object to ActiveSession/tm1.Close. The cookies and flags
                // held by this instance are left unchanged.
                var req = new RestRequest("ActiveSession/tm1.Close", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddParameter("application/json", "{}", ParameterType.RequestBody);
                var res = await ExecuteAsync(req);
                if ((int)res.StatusCode >= 400)
                {
                    throw new APIException("Unable to close TM1 session");
                }
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Unable to close TM1 session", exc);
            }
        }

        /// <summary>
        /// Returns a list of Attributes and its types
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        public async Task<List<ElementAttribute>> GetHierarchyAttributes(string dimension, string hierarchy)
        {
            try
            {
                // Returns the attribute list as received; GetHierarchyAttributeType strips
                // whitespace from the names before caching them.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/ElementAttributes", Method.GET);
                var res = await ExecuteAsync(req);
                var attributes = JsonConvert.DeserializeObject<ListResult<ElementAttribute>>(res.Content).Value;
                
                return attributes.ToList();
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException("Error getting element attribute types", exc);
            }
        }

        /// <summary>
        /// Login to the instance.
        /// </summary>
        /// <param name="authString">Base64 Encoded header for basi authentication</param>
        /// <returns>True if login was successful. False if not.</returns>
        public async Task<bool> Login(string authString)
        {
            // Authenticates with the given Authorization value through a synchronous GET of
            // Configuration, also sending any existing cookies. On a status below 400, the
            // response cookies are kept by name and value only, and Login() then loads the
            // configuration and cubes. The Authorization value is not stored, so later requests
            // rely on those cookies and any Bearer value. No ResponseCheck or retry applies here.
            try
            {
                _logger.Debug("Login. Creating login request");
                var req = new RestRequest("Configuration", Method.GET);
                req.AddHeader("Authorization", authString);
                _logger.Debug("Login. Setting cookies");
                AddCookies(req);
                _logger.Debug("Login. Sending request. {0}", DescribeAuthState());
                var res = RClient.Execute(req);
                _logger.Debug("Login. Received response with code: {0}", res.StatusCode);
                if ((int)res.StatusCode < 400)
                {
                    _logger.Debug("Login. Getting cookies from the response");
                    var cookies = new List<Cookie>();
                    foreach (var cookie in res.Cookies)
                    {
                        var newCookie = new Cookie(cookie.Name, cookie.Value);
                        cookies.Add(newCookie);
                    }
                    _logger.Debug("Login. Setting cookies to the instance.");

                    SetCookies(cookies);

                    await Login();

                    return true;
                }
                _logger.Error("Login. Error logging in to {0}: status {1}. {2}", Name, res.StatusCode, DescribeAuthState());
                if (res.ErrorException != null)
                {
                    // This transport exception is not an APIException, so the general catch below
                    // wraps it as "Error logging in".
                    throw res.ErrorException;
                }

                throw new APIException(string.Format("Login failed for {0} with status {1}", Name, res.StatusCode));
            }
            catch (APIException exc)
            {
                _logger.Error("Login. API Exception: {0}", exc.Message);
                throw exc;
            }
            catch (Exception exc)
            {
                _logger.Error("Login. Exception: {0}", exc.Message);
                throw new APIException("Error logging in", exc);
            }
        }

        /// <summary>
        /// Parse mdx to ArcModels
        /// </summary>
        /// <param name="mdx"></param>
        public MDXParserResponse ParseMDX(string mdx)
        {
            // Calls _api/mdx on a new RestClient pointed at BaseUrl itself, not under the instance
            // name. None of RClient's default headers and no Bearer header are sent, only cookies.
            // It blocks the calling thread until the reply arrives, and a failure throws with the
            // client's ErrorMessage.
            Stopwatch watch = new Stopwatch();
            watch.Start();
            var client = new RestClient(this.BaseUrl);
            watch.Stop();
            _logger.Debug("ParseMDX. Created client in {0}ms", watch.ElapsedMilliseconds);
            watch.Restart();
            var req = new RestRequest("_api/mdx", Method.POST);
            var parameters = JsonConvert.SerializeObject(new { mdx = mdx });
            req.AddParameter("application/json", parameters, ParameterType.RequestBody);
            AddCookies(req);
            var taskRes = client.ExecuteAsync(req);
            taskRes.Wait();
            watch.Stop();
            _logger.Debug("ParseMDX. Executed query in {0}ms", watch.ElapsedMilliseconds);
            var res = taskRes.Result;

            if (!res.IsSuccessful)
            {
                throw new APIException(res.ErrorMessage);
            }

            watch.Restart();
            var mdxResult = JsonConvert.DeserializeObject<MDXParserResponse>(res.Content);
            _logger.Debug("ParseMDX. String to object in {0}ms", watch.ElapsedMilliseconds);

            return mdxResult;
        }

        /// <summary>
        /// Sends a request to the Arc assistant
        /// </summary>
        /// <param name="token"></param>
        /// <param name="message"></param>
        /// <param name="maxTokens"></param>
        /// <param name="temperature"></param>
        public string ArcAssistantRequest(string token, string message, int maxTokens, float temperature)
        {
            // Posts the message to _api/ai on a new client at BaseUrl with no timeout, using token
            // as the Authorization value plus cookies. It blocks until the reply arrives and
            // returns the raw content. messages is sent as a single object with a content field.
            Stopwatch watch = new Stopwatch();
            watch.Start();
            var client = new RestClient(this.BaseUrl);
            client.Timeout = -1;
            var req = new RestRequest("_api/ai", Method.POST);
            var parameters = JsonConvert.SerializeObject(new { source = "EXCEL", temperature = temperature, maxTokens = maxTokens, messages = new { content = message} });
            req.AddParameter("application/json", parameters, ParameterType.RequestBody);
            req.AddHeader("Authorization", token);
            AddCookies(req);
            var taskRes = client.ExecuteAsync(req);
            taskRes.Wait();
            var res = taskRes.Result;

            if (!res.IsSuccessful)
            {
                throw new APIException(res.ErrorMessage);
            }

            string response = res.Content;
            watch.Stop();
            _logger.Debug("ArcAssistantRequest. Executed query in {0}ms",  watch.ElapsedMilliseconds);

            return response;
        }

        /// <summary>
        /// Gets subset attributes
        /// </summary>
        /// <returns></returns>
        public async Task<Subset> GetSubset(string dimension, string hierarchy, string subset)
        {
            try
            {
                // Reads the name, unique name and alias of one subset. The Accept header set here
                // has the same value RClient sends by default.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Subsets('" + MemberHelper.EscapeURLName(subset) + "')?$select=Name,UniqueName,Alias", Method.GET);
                req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Subset>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error executing GetSubset. Dimension: {0}. Hierarchy: {1}. Subset: {2}", dimension, hierarchy, subset), exc);
            }
        }

        /// <summary>
        /// Gets the subsets of a hierarchy
        /// </summary>
        /// <returns></returns>
        public async Task<List<Subset>> GetSubsets(string dimension, string hierarchy)
        {
            try
            {
                // Lists the names of the hierarchy's subsets.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Subsets?$select=Name", Method.GET);
                req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<ListResult<Subset>>(res.Content).Value.ToList();
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("Error executing GetSubsets. Dimension: {0}. Hierarchy: {1}.", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets hierarchy elements
        /// </summary>
        /// <param name="dimension"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        public async Task<Element[]> GetHierarchyElements(string dimension, string hierarchy)
        {
            try
            {
                // Lists every element of the hierarchy with name and attributes. Never queued.
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements?$select=Name,Attributes", Method.GET);
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<ListResult<Element>>(res.Content).Value;
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("GetHierarchyElements. Error getting elements of {0}:{1}", dimension, hierarchy), exc);
            }
        }

        /// <summary>
        /// Gets the axes of a cellset
        /// </summary>
        /// <param name="cellsetId"></param>
        /// <param name="includeSubsets"></param>
        /// <returns></returns>
        public async Task<Cellset> GetAxesFromCellset(string cellsetId, bool includeSubsets)
        {
            try
            {
                RestRequest req;

                // Reads the axes of an existing cellset by id. Each tuple member comes with its
                // name, attributes and localized attributes; each hierarchy with its name, unique
                // name and the names of its Type eq 2 attributes. includeSubsets also lists public
                // and private subset names. The id is inserted as it is.
                if (includeSubsets)
                {
                    req = new RestRequest("Cellsets('" + cellsetId + "')?$expand=Axes($expand=Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes)),Hierarchies($select=Name,UniqueName;$expand=ElementAttributes($select=Name;$filter=Type eq 2),Subsets($select=Name),PrivateSubsets($select=Name)))", Method.GET);
                }
                else
                {
                    req = new RestRequest("Cellsets('" + cellsetId + "')?$expand=Axes($expand=Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes)),Hierarchies($select=Name,UniqueName;$expand=ElementAttributes($select=Name;$filter=Type eq 2)))", Method.GET);
                }
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                var res = await ExecuteAsync(req);

                return JsonConvert.DeserializeObject<Cellset>(res.Content);
            }
            catch (APIException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                throw new APIException(string.Format("GetAxesFromCellset. Error getting axes of {0} cellset", cellsetId), exc);
            }
        }

        /// <summary>
        /// Executes a list of MDX that return a set of elements
        /// </summary>
        /// <param name="setExpressions"></param>
        /// <param name="includeSubsets"></param>
        public async Task<BatchResponses<Axis>> ExecuteMDXSetExpressionsBatch(IEnumerable<String> setExpressions, bool includeSubsets)
        {
            // Runs several set expressions in one $batch, with ids "0" upward in enumeration
            // order. Each returns an Axis with the same expand that GetAxesFromCellset uses.
            var additionalExpandString = includeSubsets ? ",Subsets($select=Name),PrivateSubsets($select=Name)" : "";
            var endpoint = string.Format("$expand=Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes)),Hierarchies($select=Name,UniqueName;$expand=ElementAttributes($select=Name;$filter=Type eq 2){0})", additionalExpandString);

            var url = "";
            if (VersionComparison("12.2") >= 0)
            {
                url = string.Format("ExecuteMDXSetExpression?{0}", endpoint);
            }
            else
            {
                url = string.Format("/api/v1/ExecuteMDXSetExpression?{0}", endpoint);
            }

            List<BatchRequest<string>> requests = new List<BatchRequest<string>>();
            var i = 0;
            foreach (var setExpr in setExpressions)
            {
                var @request = new BatchRequest<string>();
                @request.method = "POST";
                @request.id = string.Format("{0}", i);
                @request.url = url;
                // The set expression is serialised, so quotes and backslashes in it are escaped.
                @request.body = JsonConvert.SerializeObject(new { MDX = setExpr });
                // body is already JSON text, so Batch serializes it again as a string value inside
                // the request entry.
                requests.Add(@request);
                i++;
            }

            var result = await this.Batch<string, Axis>(requests);
            return result;
        }

        /// <summary>
        /// Gets the current sandbox
        /// </summary>
        /// <returns></returns>
        public string GetCurrentSandbox()
        {
            // Maps null or empty to "[Base]", the same label that the sandbox-aware methods treat
            // as no sandbox.
            if (string.IsNullOrEmpty(Sandbox))
            {
                return "[Base]";
            }
            else
            {
                return Sandbox;
            }
        }
    }
}
