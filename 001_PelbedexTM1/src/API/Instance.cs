/*
 * Turns cell reads and writes, element lookups, processes, sandboxes, annotations, subsets, views
 * and stored documents into RestRequests relative to BaseUrl/Name/. Direct calls go through
 * ExecuteAsync or Execute. These attach the session-context header, bearer authorization and
 * stored cookies, turn failed responses into APIException through ResponseCheck, and retry once
 * after a 502. Calls flagged for batching while Settings.UseBatchRequests is on are queued
 * instead: a 500 ms timer, restarted by each new request, sends up to 1000 of them in one $batch
 * POST and completes each caller's task from the response at the same position. Configuration and
 * cubes are fetched once and cached; CubeDimensions and VersionComparison need them, so a Login
 * must run first.
 */
using NLog;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pelbedex.TM1.API
{
    /// <summary>
    /// One object per server instance. It owns the REST client, the credentials sent with each
    /// call, the batching queue and timer, and the configuration, cube and attribute caches.
    /// BaseUrl, Name, HostID, ID and Settings must be set before the first request, because RClient
    /// reads them once when it first builds the client.
    /// </summary>
    public class Instance
    {
        /// <summary>
        /// Debounce timer that drives ProcessQueue. It is created with a 500 ms interval and
        /// AutoReset left at its default of true, so once started it keeps firing until Stop is
        /// called.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Server configuration cached by Configuration(). VersionComparison and
        /// ApplicationDocumentId read its ProductVersion, so version-dependent calls need Load or
        /// Configuration to have completed first.
        /// </summary>
        private Configuration _configuration;
        /// <summary>
        /// Built lazily by RClient and then reused for every direct call, so later changes to
        /// BaseUrl, Name, HostID, ID or the locale settings do not reach it.
        /// </summary>
        private RestClient _rClient;
        /// <summary>
        /// Upper bound on the characters of request bodies, MDX and links written at Trace level;
        /// longer text is cut and the dropped count is appended.
        /// </summary>
        private const int MaxTraceTextLength = 4000;
        /// <summary>
        /// Requests waiting for the next $batch. QueueRequest fills it from caller threads and
        /// ProcessQueue drains it on timer threads, hence the concurrent queue.
        /// </summary>
        private ConcurrentQueue<WrappedRestRequest> _queue = new ConcurrentQueue<WrappedRestRequest>();
        /// <summary>
        /// Static, so one lock is shared by every Instance; it only serialises the slow path of
        /// CubeDimensions.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Guards the Stop/Start pair in Reset so that two callers enqueuing at once do not
        /// interleave the restart.
        /// </summary>
        private readonly object _timerLock = new object();
        /// <summary>
        /// Static with one slot, so Configuration and LoadCubes fetches on every Instance in the
        /// process run one at a time.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cubes by name, ignoring case. LoadCubes fills it; Login and ClearCubesCache empty it;
        /// CubeDimensions derives dimension lists from it.
        /// </summary>
        private Dictionary<string, Cube> _cubeCache = new Dictionary<string, Cube>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-cube dimension names with a leading Sandboxes dimension removed. CubeDimensions
        /// fills it lazily from _cubeCache and never removes entries.
        /// </summary>
        private ConcurrentDictionary<string, string[]> _cubeDimensionsCache = new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, object> _cellCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Session cookies by name. SetCookies merges into it, RestoreCookies replaces it by
        /// reference, and AddCookies sends every entry with each direct request.
        /// </summary>
        private Dictionary<string, Cookie> _cookies { get; set; } = new Dictionary<string, Cookie>();

        private class Request
        {
            private int ID { get; set; }
            private string CubeName { get; set; }
            private string[] Elements { get; set; }
        }

        /// <summary>
        /// Outcome of one subset lookup. When TrySubsetCollection returns, exactly one of Response
        /// (a 2xx reply) or Error is set.
        /// </summary>
        private class SubsetCollectionAttempt
        {
            public IRestResponse Response;
            public APIException Error;
        }

        public Instance()
        {
            _queue = new ConcurrentQueue<WrappedRestRequest>();

            // The timer is created but not started; the first QueueRequest starts it through
            // Reset.
            _timer = new System.Timers.Timer(500);
            // Elapsed is raised on a thread-pool thread, so ProcessQueue can run while other
            // threads are still enqueuing.
            _timer.Elapsed += (sender, e) => ProcessQueue();
        }
        
        /// <summary>
        /// Defers the request to the next $batch instead of sending it. The returned task completes
        /// when ExecuteBatch or ProcessBatchResponse sets its result, and these paths never fault
        /// it: a failed batch yields a BadRequest response. The response is not passed through
        /// ResponseCheck, so callers see error status codes rather than an APIException.
        /// </summary>
        public Task<IRestResponse> QueueRequest(RestRequest request) 
        {
            // WrappedRestRequest pairs the request with the TaskCompletionSource whose task the
            // caller awaits.
            WrappedRestRequest wrappedRestRequest = new WrappedRestRequest(request);

            _queue.Enqueue(wrappedRestRequest);

            // Restarting the interval after each enqueue debounces the flush. For example, three
            // requests 100 ms apart are sent together about 500 ms after the third arrives. It
            // comes after the enqueue, so a ProcessQueue that found the queue empty and stopped
            // the timer meanwhile is followed by this start.
            Reset();

            return wrappedRestRequest.TaskCompletionSource.Task;
        }

        /// <summary>
        /// Takes at most 1000 requests per tick. Example: with 2500 queued, three ticks send
        /// batches of 1000, 1000 and 500. ExecuteBatch is not awaited, so a new tick can send the
        /// next batch before the previous one's responses have arrived.
        /// </summary>
        public void ProcessQueue() 
        {
            List<WrappedRestRequest> batch = new List<WrappedRestRequest>();

            while(batch.Count < 1000 && _queue.TryDequeue(out WrappedRestRequest wrappedRestRequest)) 
            {
                batch.Add(wrappedRestRequest);
            }
            
            if (batch.Count > 0) 
            {
                // The random six-character id only tags log lines and error messages so that one
                // batch can be followed across them.
                ExecuteBatch(batch, CoreHelper.GenerateRandomString(6));
            }

            // Leaves the timer running while work remains so the leftover requests go out on the
            // next tick; an empty queue stops it so an idle instance does not tick.
            lock (_timerLock)
            {
                if (_queue.Count > 0) 
                { 
                    _timer.Start();
                }
                else 
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Converts each queued RestRequest into one $batch entry, posts them all in a single call,
        /// then completes every waiting task. The entry carries the method name, explicit header
        /// parameters, the body for POST/PUT/PATCH, and the resource with its query string.
        /// Everything after building the body sits in a try, so a transport, count or parse failure
        /// becomes a BadRequest result for every request in the batch.
        /// </summary>
        private async void ExecuteBatch(List<WrappedRestRequest> batch, string id) 
        { 
            _logger.Debug("ExecuteBatch: batch {0} on {1} has {2} requests", id, Name, batch.Count());

            List<BatchRequest<object>> batchRequests = new List<BatchRequest<object>>();

            var i = 0;

            foreach (var wrappedRestRequest in batch) 
            {
                i++;

                var batchRequest = new BatchRequest<object>();

                // Ids run 1..n but are only labels. ProcessBatchResponse pairs responses with
                // requests by list position, so the code relies on the server answering in request
                // order.
                batchRequest.id = i.ToString();
                // Method.ToString yields the enum name, for example "POST" or "GET", which is the
                // verb text the batch entry carries.
                batchRequest.method = wrappedRestRequest.Request.Method.ToString();

                // Only header parameters set on the request itself travel in the entry. The
                // client's default headers, the session-context header, the bearer token and the
                // cookies are added by ExecuteAsync to the outer $batch POST instead, since queued
                // requests never pass through it.
                var headerParameters = wrappedRestRequest.Request.Parameters.FindAll(p => p.Type == ParameterType.HttpHeader);

                if (headerParameters != null && headerParameters.Count() > 0)
                {
                    batchRequest.headers = new Dictionary<string, object>();
                    for (var j = 0; j < headerParameters.Count(); j++)
                    {
                        batchRequest.headers.Add(headerParameters[j].Name, headerParameters[j].Value);
                    }
                }

                var bodyParameter = wrappedRestRequest.Request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody);

                // Only verbs that carry a body get one; a body parameter on a GET or DELETE is
                // dropped. The parameter value is embedded as is and serialised along with the
                // rest of the envelope below.
                if (wrappedRestRequest.Request.Method == Method.POST || wrappedRestRequest.Request.Method == Method.PUT || wrappedRestRequest.Request.Method == Method.PATCH) 
                {
                    if (bodyParameter != null && bodyParameter.Value != null)
                    { 
                        batchRequest.body = bodyParameter.Value;
                    }

                }

                // Rebuilds the URL from the resource plus its query parameters, because RestSharp
                // would otherwise add those only when sending the request itself.
                batchRequest.url = BuildBatchRequestUrl(wrappedRestRequest.Request);

                batchRequests.Add(batchRequest);
            }

            // Ignoring nulls drops the headers and body members when unset, so a plain GET entry
            // carries only id, method and url.
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(batchRequests,
                Newtonsoft.Json.Formatting.None,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

            // Wraps the array in the {"requests":[...]} envelope that the $batch endpoint expects;
            // Batch<Z>(string) posts this text unchanged.
            body = "{\"requests\":" + body + "}";

            // Avoid building the full body string at Trace unless Trace is actually enabled.
            if (LogsAt(LogLevel.Trace))
            {
                var traceBody = body;
                if (traceBody.Length > MaxTraceTextLength)
                {
                    // Same cut as TruncateForTrace. Example: a 10,000-character body is logged as
                    // its first 4000 characters followed by "... [truncated 6000 chars]".
                    traceBody = traceBody.Substring(0, MaxTraceTextLength) + string.Format("... [truncated {0} chars]", body.Length - MaxTraceTextLength);
                }
                _logger.Trace("ExecuteBatch: batch {0} request body: {1}", id, traceBody);
            }
            else if (LogsAt(LogLevel.Debug))
            {
                _logger.Debug("ExecuteBatch: batch {0} request body length: {1}", id, body.Length);
            }

            try
            {
                // The envelope itself goes through the direct ExecuteAsync path, so it gets
                // credentials, ResponseCheck and the 502 retry. An HTTP failure of the whole batch
                // therefore arrives here as an APIException and lands in the catch below.
                var res = await Batch<object>(body);

                if (res.responses != null)
                {
                    // A count mismatch fails the whole batch, because positional pairing would
                    // otherwise hand callers answers to other requests.
                    if (res.responses.Count() != batch.Count())
                    {
                        throw new APIException(string.Format("ExecuteBatch. Batch ID:{0}. Sent {1} requests but received {2} responses.", id, batch.Count(), res.responses.Count()));
                    }
                    else 
                    { 
                        ProcessBatchResponse(res, batch, id);
                    }
                }
                else
                {
                    throw new APIException("ExecuteBatch. Batch ID:" + id + ". No responses received.");
                }
            }
            catch (Exception ex) 
            {
                // Every caller in the batch gets the same synthetic 400 response with empty
                // content, whatever the actual cause was. The real exception appears only in this
                // log entry.
                _logger.Error(ex, "ExecuteBatch: batch {0} on {1} failed; all {2} queued requests are marked as failed", id, Name, batch.Count());

                for (var j = 0; j < batch.Count(); j++)
                {
                    batch[j].TaskCompletionSource.SetResult(new RestResponse
                    {
                        StatusCode = HttpStatusCode.BadRequest
                    });
                }
            }
        }

        /// <summary>
        /// Builds one RestResponse per batch entry and completes the i-th queued task with the i-th
        /// response, so callers can read StatusCode and Content as if the request had been sent
        /// alone. It requires res.responses to be as long as batch, which ExecuteBatch checks
        /// before calling.
        /// </summary>
        public void ProcessBatchResponse(BatchResponses<object> res, List<WrappedRestRequest> batch, string id) 
        {
            for (var i = 0; i < res.responses.Count(); i++)
            {
                var restResponse = new RestResponse();

                // The batch status is an integer. A value the HttpStatusCode enum does not define,
                // such as 599, is logged and reported to the caller as 500.
                if (Enum.IsDefined(typeof(HttpStatusCode), res.responses[i].status)) 
                { 
                    restResponse.StatusCode = (HttpStatusCode)res.responses[i].status;
                }
                else 
                {
                    _logger.Error("ProcessBatchResponse: batch {0} response {1} on {2} has invalid status code {3}", id, res.responses[i].id, Name, res.responses[i].status);
                    restResponse.StatusCode = HttpStatusCode.InternalServerError;
                }

                // Newtonsoft deserialises the body as object. A null body becomes empty content, a
                // JSON string is passed through as text, and an object or array arrives as a token
                // that is re-serialised below.
                var responseBody = res.responses[i].body;
                if (responseBody == null)
                {
                    restResponse.Content = string.Empty;
                }
                else if(responseBody is string)
                {
                    var responseBodyString = responseBody as string;
                    restResponse.Content = responseBodyString;
                }
                else 
                {
                    // Re-serialising a token gives callers ordinary JSON text to deserialise
                    // again. Example: a body {"Name": "Jan"} comes back as {"Name":"Jan"}, with
                    // whitespace removed and null members dropped.
                    restResponse.Content = Newtonsoft.Json.JsonConvert.SerializeObject(responseBody,
                        Newtonsoft.Json.Formatting.None,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                        });
                }

                batch[i].TaskCompletionSource.SetResult(restResponse);
            }
        }

        /// <summary>
        /// Restarts the 500 ms countdown whether or not the timer was running; Stop followed by
        /// Start makes the interval begin again from now.
        /// </summary>
        public void Reset() 
        {
            lock (_timerLock)
            {
                if (_timer.Enabled)
                {
                    _timer.Stop();
                    _timer.Start();
                }
                else 
                {
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// Called by ProcessQueue once the queue is empty. Requests enqueued afterwards restart the
        /// timer through Reset.
        /// </summary>
        public void Stop() 
        {
            _timer.Stop();
        }

        /// <summary>
        /// Stops and releases the batching timer and clears the field, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null) 
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Static, so every Instance sends the same host details. SessionContextHeader reads it on
        /// every direct request; it starts empty, and the add-in fills in the Excel fields.
        /// </summary>
        public static ExcelInfo ExcelInfo { get; set; } = new ExcelInfo();

        /// <summary>
        /// Supplies LocaleOverride to RClient and the UseBatchRequests and UseAsyncRequest switches
        /// read by ExecuteAsync.
        /// </summary>
        public Settings Settings { get; set; }

        /// <summary>
        /// Together with Name it forms the REST client's base address BaseUrl/Name/. ParseMDX and
        /// ArcAssistantRequest use BaseUrl alone.
        /// </summary>
        public string BaseUrl { get; set; }

        public string ID { get; set; }

        public string HostID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Filled only by ResponseCheck, from the "tm1-authenticate" header of a 401 response;
        /// nothing in this class sends it.
        /// </summary>
        public string AuthorizationHeader { get; private set; }

        /// <summary>
        /// Null, empty or "[Base]" means base data. Any other value is added as the !sandbox query
        /// parameter to cell reads, writes and drill-throughs.
        /// </summary>
        public string Sandbox { get; set; }

        /// <summary>
        /// Set to true at the start of Login(), and cleared by Logout and by any 401 seen in
        /// ResponseCheck.
        /// </summary>
        public bool IsLoggedIn { get; internal set; }

        /// <summary>
        /// Invoked by Login() after configuration and cubes have loaded, with this instance as its
        /// argument.
        /// </summary>
        internal Action<Instance> LoginHandler { get; set; }

        /// <summary>
        /// Sent as the Authorization header only when it starts with "Bearer". Any other value is
        /// kept here but never sent.
        /// </summary>
        private string _arcAuthorizationHeader { get; set; }

        /// <summary>
        /// Lets callers skip building costly log text, such as full bodies or MDX, when the level
        /// is disabled for the user.
        /// </summary>
        private static bool LogsAt(LogLevel level)
        {
            return Pelbedex.TM1.Settings.IsUserLogLevelEnabled(_logger, level);
        }

        /// <summary>
        /// Null and short values come back unchanged. Example: a 4500-character MDX string becomes
        /// its first 4000 characters plus "... [truncated 500 chars]".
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
        /// Merges server cookies into the stored set, with later entries of the same name replacing
        /// earlier ones. Cookies whose value is empty or "/" are skipped, so they never overwrite a
        /// stored session cookie. Example: stored A=1, incoming A="" and B=2 gives A=1 and B=2.
        /// </summary>
        public void SetCookies(List<Cookie> cookies)
        {

            foreach (var cookie in cookies)
            {
                if (cookie.Value == "/")
                {
                    continue;
                }

                if (string.IsNullOrEmpty(cookie.Value))
                {
                    continue;
                }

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

        /// <summary>
        /// Adopts the caller's dictionary itself, so later SetCookies calls change that same
        /// object.
        /// </summary>
        public void RestoreCookies(Dictionary<string, Cookie> cookies)
        {
            _cookies = cookies;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, Cookie> GetCookies()
        {
            return _cookies;
        }

        /// <summary>
        /// Builds the client on first use. It settles the locale, sets the base address to
        /// BaseUrl/Name/, and adds the host id, instance id, Accept and language headers to every
        /// request. RestSharp skips a default header when the request has its own with the same
        /// name, so per-request Accept headers replace the default one.
        /// </summary>
        private RestClient RClient
        {
            get
            {
                if (_rClient == null)
                {
                    // The current culture's name, such as "de-DE", is sent as both
                    // Content-Language and Accept-Language unless Settings.LocaleOverride is set.
                    var locale = CultureInfo.CurrentCulture.Name;
                    if (!string.IsNullOrEmpty(Settings.LocaleOverride))
                    {
                        locale = Settings.LocaleOverride.Trim();
                    }

                    //en-BE does not exist
                    if (locale.Equals("en-BE"))
                    {
                        locale = "fr-BE";
                    }

                    _rClient = new RestClient(BaseUrl + "/" + Name + "/");
                    // -1 is the infinite timeout value, so the client itself does not abort long
                    // process or MDX calls.
                    _rClient.Timeout = -1;
                    _rClient.AddDefaultHeader("x-host-id", HostID);
                    _rClient.AddDefaultHeader("x-instance-id", ID);
                    // odata.metadata=none asks for plain JSON without OData annotation members,
                    // which is the shape the deserialised result types expect.
                    _rClient.AddDefaultHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");
                    _rClient.AddDefaultHeader("Content-Language", locale);
                    _rClient.AddDefaultHeader("Accept-Language", locale);
                }
                return _rClient;
            }
        }

        /// <summary>
        /// Returns true for success and false only for 502 Bad Gateway, which ExecuteAsync and
        /// Execute treat as worth one retry. Every other failure throws. A 401 also clears
        /// IsLoggedIn and records the authenticate header. A transport failure with no HTTP status
        /// arrives as status 0 with empty content and ends as "Status 0".
        /// </summary>
        private bool ResponseCheck(IRestRequest req, IRestResponse res)
        {
            if (!res.IsSuccessful)
            {
                if (res.StatusCode == HttpStatusCode.BadGateway)
                    return false;
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    IsLoggedIn = false;

                    foreach (var header in res.Headers)
                    {
                        if (string.Equals(header.Name, "tm1-authenticate", StringComparison.OrdinalIgnoreCase))
                        {
                            AuthorizationHeader = header.Value.ToString();
                        }
                    }

                    throw new APIException((int)res.StatusCode, res.StatusCode.ToString());
                }

                // Prefers the server's error.message. Example: a 400 body
                // {"error":{"message":"Invalid member"}} produces APIException(400, "Invalid
                // member"); a body that is not JSON is used verbatim.
                if (!string.IsNullOrEmpty(res.Content))
                {
                    try
                    {
                        var error = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResult>(res.Content);
                        if (error != null && error.Error != null && !string.IsNullOrEmpty(error.Error.Message))
                        {
                            throw new APIException((int)res.StatusCode, error.Error.Message, res.ErrorException);
                        }
                        throw new APIException((int)res.StatusCode, res.Content, res.ErrorException);
                    }
                    catch (APIException)
                    {
                        // Lets the exceptions built just above pass, so the general catch handles
                        // only JSON parse failures and falls back to the raw content.
                        throw;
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
        /// Summarises credentials for log lines without their values: whether a bearer token is
        /// present and its length, and the count and names of stored cookies.
        /// </summary>
        private string DescribeAuthState()
        {
            var bearer = _arcAuthorizationHeader != null && _arcAuthorizationHeader.StartsWith("Bearer");
            var bearerLen = _arcAuthorizationHeader == null ? 0 : _arcAuthorizationHeader.Length;
            var cookieNames = _cookies.Count == 0 ? "" : string.Join(", ", _cookies.Values.Select(c => c.Name));
            return string.Format("Auth: bearer={0} (len {1}); cookies={2} [{3}]", bearer, bearerLen, _cookies.Count, cookieNames);
        }

        /// <summary>
        /// Adds every stored cookie as a Cookie parameter. It is used by the direct paths, login,
        /// downloads and the separate parser and assistant clients.
        /// </summary>
        private void AddCookies(IRestRequest req)
        {
            foreach (var cookie in _cookies)
            {
                req.AddParameter(cookie.Value.Name, cookie.Value.Value, ParameterType.Cookie);
            }

            _logger.Trace("AddCookies: attached {0} cookie(s) to {1} [{2}]",
                _cookies.Count,
                req.Resource,
                _cookies.Count == 0 ? "" : string.Join(", ", _cookies.Values.Select(c => c.Name)));
        }

        /// <summary>
        /// Without a bearer token only the cookies are attached, so the call relies on the cookie
        /// session alone.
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
        /// Queues only when the caller asked for batching and Settings.UseBatchRequests is exactly
        /// true; a null setting counts as off. A queued request skips the session-context header,
        /// credentials and ResponseCheck, so its caller must check the status itself.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest req, bool batch)
        {
            if (batch && Settings.UseBatchRequests == true) 
            {
                return await QueueRequest(req);
            }
            else
            {
                return await ExecuteAsync(req);
            }
        }

        // Public wrapper that lets callers drive an already-built RestRequest through the same
        // auth + retry logic Instance uses internally.
        public Task<IRestResponse> ExecuteRequestAsync(RestRequest req)
        {
            // Calls the overload without the batch flag, so requests sent here are never queued.
            return ExecuteAsync(req);
        }

        /// <summary>
        /// Direct execution with at most two attempts. Headers and credentials are added once
        /// before the loop, and a retry happens only when ResponseCheck returns false (a 502),
        /// after 500 ms. Other HTTP failures throw from ResponseCheck, and non-API exceptions are
        /// wrapped. In async mode a 202 reply is polled through its _async Location link until a
        /// final status arrives.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest req)
        {
            _logger.Debug("ExecuteAsync: {0} {1} on {2}", req.Method, req.Resource, Name);

            IRestResponse res = null;

            // Sent on every direct request; SessionContextHeader keeps the value to single-byte,
            // non-control characters.
            req.AddHeader("TM1-SessionContext", SessionContextHeader());
            AddAuthorizationAndCookies(req);

            int retries = 0;

            while (retries < 2)
            {
                try
                {
                    // UseAsyncRequest is nullable; only an explicit true selects the polling
                    // branch.
                    if (Settings.UseAsyncRequest.HasValue && Settings.UseAsyncRequest.Value) //Client is configured to use async requests
                    {
                        req.AddHeader("Prefer", "respond-async"); //Tell the server you prefer to get an async request

                        res = await RClient.ExecuteAsync(req); 

                        if (ResponseCheck(req, res))
                        {
                            // 202 Accepted means the server took the job and returned a monitor
                            // link; any other success is the final answer.
                            if (res.StatusCode == HttpStatusCode.Accepted)
                            {
                                await Task.Delay(100); //It takes almost 100ms to create the process monitor in the server. Better to wait at first than start monitoring while the monitor has not been created yet.

                                // If no _async link is found, the loop below is skipped and
                                // control falls through to the next attempt, which sends the
                                // request again.
                                var link = ExtractLocationHeader(res);

                                while (!string.IsNullOrEmpty(link))
                                {
                                    // Each poll is a GET on the relative _async link with
                                    // credentials attached; its result is not checked until it
                                    // stops being 202.
                                    res = await Async(link);

                                    if (res.StatusCode != HttpStatusCode.Accepted)
                                    {
                                        // Throws for a failed final status. A 502 here makes
                                        // ResponseCheck return false, and the response is returned
                                        // anyway rather than retried.
                                        ResponseCheck(req, res);
                                        return res; //the process has been completed
                                    }

                                    link = ExtractLocationHeader(res);

                                    await Task.Delay(1000);
                                }
                            }
                            else
                            {
                                return res; //it was not an async request
                            }
                        }
                        else //wait and retry
                        {
                            await Task.Delay(500);
                        }
                    }
                    else //client is not configured to use async requests 
                    {
                        res = await RClient.ExecuteAsync(req); //At this point it waits until the server finishes executing or returns an error

                        if (ResponseCheck(req, res))
                        {
                            return res;
                        }
                        else //wait and retry
                        {
                            await Task.Delay(500);
                        }
                    }
                }
                catch(APIException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Wraps transport and other non-API exceptions so that callers only have to
                    // catch APIException.
                    throw new APIException(ex.Message, ex);
                }

                retries++;
            }

            // Reached only after both attempts ended without returning: two 502s, or async replies
            // without a poll link. The last response is returned with its error status instead of
            // being thrown.
            return res;
        }

        /// <summary>
        /// Finds the Location header, matched case-sensitively, and returns its value from "_async"
        /// onward so that RClient resolves it against BaseUrl/Name/. Example:
        /// ".../api/v1/_async('x1')" gives "_async('x1')". It returns null when no such header or
        /// fragment exists.
        /// </summary>
        private string ExtractLocationHeader(IRestResponse res) 
        {
            foreach (var header in res.Headers)
            {
                if (header.Name == "Location") 
                {
                    var headerValue = header.Value.ToString();

                    if (headerValue.Contains("_async")) 
                    {
                        headerValue = headerValue.Substring(headerValue.IndexOf("_async"));

                        return headerValue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Polls an async job once. It sends no session-context header and does no ResponseCheck,
        /// leaving the caller to judge the status.
        /// </summary>
        private async Task<IRestResponse> Async(string link)
        {
            try
            {
                var req = new RestRequest(link, Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                AddAuthorizationAndCookies(req);

                var res = await RClient.ExecuteAsync(req);

                return res;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing async check", ex);
            }
        }

        /// <summary>
        /// Builds the TM1-SessionContext header value. With detailed info off it is only a short
        /// token. Otherwise it holds the host version, bitness and active workbook and sheet names,
        /// UTF-8 encoded, with each byte mapped to one char and control bytes replaced by '?'.
        /// </summary>
        private string SessionContextHeader()
        {
            // DetailedSliceContextInfo is read from the static ExcelInfo, which must already be
            // assigned.
            if (!ExcelInfo.DetailedSliceContextInfo)
            {
                return "Slice";
            }

            var context = "Slice/" + ExcelInfo.SliceVersion + "; Excel/" + ExcelInfo.Version + " (" + ExcelInfo.Bitness + ", " + ExcelInfo.ActiveWorkbookName + ", " + ExcelInfo.ActiveWorksheetName + ")";

            var bytes = Encoding.UTF8.GetBytes(context);
            var builder = new StringBuilder(bytes.Length);

            // One char per byte keeps every character in the 0–255 range. Example: "é" (bytes C3
            // A9) becomes "Ã©", and a tab (byte 9) becomes '?'.
            foreach (var b in bytes)
            {
                builder.Append(b < 32 || b == 127 ? '?' : (char)b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Synchronous counterpart of ExecuteAsync. It attaches the same headers and credentials
        /// and makes at most two attempts, sleeping 500 ms after a 502, but it never polls async
        /// jobs. After two 502s it returns the last response instead of throwing.
        /// </summary>
        private IRestResponse Execute(RestRequest req)
        {
            _logger.Debug("Execute: {0} {1} on {2}", req.Method, req.Resource, Name);

            IRestResponse res = null;

            req.AddHeader("TM1-SessionContext", SessionContextHeader());
            AddAuthorizationAndCookies(req);

            for (int retries = 0; retries < 2; retries++)
            {
                try
                {
                    res = RClient.Execute(req);
                    if (ResponseCheck(req, res))
                    {
                        return res;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                catch(APIException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new APIException(ex.Message, ex);
                }
            }
            return res;
        }

        /// <summary>
        /// Exposes the live cache dictionary; LoadCubes and Login replace its contents in place.
        /// </summary>
        public Dictionary<string, Cube> Cubes
        {
            get { return _cubeCache; }
        }

        public int VersionComparison(string version)
        {
            Version v1 = new Version(_configuration.ProductVersion);
            Version v2 = new Version(version);

            //https://learn.microsoft.com/en-us/dotnet/api/system.version.compareto?view=net-7.0#returns
            return v1.CompareTo(v2);
        }

        /// <summary>
        /// ProductVersion is passed as null until Configuration has loaded; the id scheme itself is
        /// chosen by ApplicationDocument.IdFor.
        /// </summary>
        public string ApplicationDocumentId(string name)
        {
            return ApplicationDocument.IdFor(name, _configuration?.ProductVersion);
        }

        /// <summary>
        /// Finishes a login once credentials are stored. It marks the instance logged in, empties
        /// the cube cache so LoadCubes fetches again, loads configuration and cubes, then runs
        /// LoginHandler. Configuration stays cached if it was fetched earlier. API failures are
        /// logged with the credential summary and rethrown; others are wrapped.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                _logger.Info("Login to {0} started. {1}", Name, DescribeAuthState());

                IsLoggedIn = true;

                _logger.Debug("Clearing cubes cache for {0}", Name);
                // Clearing is what forces the refetch: LoadCubes returns the cached list whenever
                // it is non-empty.
                _cubeCache.Clear();

                await Load();

                _logger.Debug("Invoking login handler for {0}", Name);

                // Runs only after Load succeeds, so the handler can rely on the cubes being
                // cached.
                if (LoginHandler != null)
                {
                    LoginHandler(this);
                }

                _logger.Info("Logged in to {0}", Name);

                return true;
            }
            catch(APIException ex)
            {
                _logger.Error(ex, "Login to {0} failed. {1}", Name, DescribeAuthState());
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Login to {0} failed", Name);
                throw new APIException("Error logging in", ex);
            }
        }

        /// <summary>
        /// Only clears the flag. Cookies, tokens and caches stay, and no server call is made;
        /// CloseSession ends the server session.
        /// </summary>
        public void Logout()
        {
            IsLoggedIn = false;
        }

        /// <summary>
        /// Sends the same request to both the PrivateSubsets and Subsets collections at once. A
        /// private success wins even when the public one also succeeds; if neither succeeds, the
        /// public error is thrown and the private one is dropped. Example: a subset that exists
        /// only publicly gives a private 404 and a public 200, and the public response is returned.
        /// </summary>
        async Task<IRestResponse> ExecuteSubsetRequest(Func<string, RestRequest> buildRequest, bool batch)
        {
            var privateAttempt = TrySubsetCollection(buildRequest, "PrivateSubsets", batch);
            var publicAttempt = TrySubsetCollection(buildRequest, "Subsets", batch);

            // Both attempts always run to completion, and each one catches its own APIException,
            // so WhenAll does not throw for HTTP failures.
            await Task.WhenAll(privateAttempt, publicAttempt);

            if (privateAttempt.Result.Response != null)
            {
                return privateAttempt.Result.Response;
            }

            if (publicAttempt.Result.Response != null)
            {
                return publicAttempt.Result.Response;
            }

            throw publicAttempt.Result.Error;
        }

        /// <summary>
        /// Runs one collection's request and sorts the outcome into Response or Error. The explicit
        /// status check matters because a queued response bypasses ResponseCheck and may carry an
        /// error status, for example 404 when the subset is not in this collection.
        /// </summary>
        async Task<SubsetCollectionAttempt> TrySubsetCollection(Func<string, RestRequest> buildRequest, string collection, bool batch)
        {
            var result = new SubsetCollectionAttempt();

            try
            {
                var response = await ExecuteAsync(buildRequest(collection), batch);
                if (response == null)
                {
                    result.Error = new APIException("No response executing " + collection + " request");
                }
                else if ((int)response.StatusCode >= 200 && (int)response.StatusCode <= 299)
                {
                    // Only 2xx counts as found; 3xx and higher fall to ErrorFromResponse.
                    result.Response = response;
                }
                else
                {
                    result.Error = ErrorFromResponse(response);
                }
            }
            catch (APIException ex)
            {
                result.Error = ex;
            }

            return result;
        }

        /// <summary>
        /// Builds the same message ResponseCheck would, but returns the exception instead of
        /// throwing it and leaves IsLoggedIn and AuthorizationHeader alone. It serves responses
        /// that came back unchecked from the queue.
        /// </summary>
        static APIException ErrorFromResponse(IRestResponse res)
        {
            var message = res.StatusCode.ToString();

            if (!string.IsNullOrEmpty(res.Content))
            {
                // Prefers the server's error.message, then the raw body, then the status name.
                // Example: a 404 with body {"error":{"message":"Element not found"}} gives
                // APIException(404, "Element not found").
                message = res.Content;
                try
                {
                    var error = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResult>(res.Content);
                    if (error != null && error.Error != null && !string.IsNullOrEmpty(error.Error.Message))
                    {
                        message = error.Error.Message;
                    }
                }
                catch (Exception)
                {
                }
            }

            return new APIException((int)res.StatusCode, message);
        }

        /// <summary>
        /// Resolves an element in one of three ways, chosen by the runtime type of element. A
        /// double without a subset is an element index. A double with a subset is a 1-based
        /// position inside that subset. Anything else is an element name, with one retry on the
        /// text after the last '^'. Lookups go through the batchable path.
        /// </summary>
        public async Task<Element> GetDimensionElement(string dimension, string hierarchy, object element, string subset)
        {
            string skipStr;

            try
            {
                // Only a boxed double selects the numeric branches; an int or a numeric string
                // takes the name branch. A null element fails here and surfaces as the wrapped
                // APIException below.
                if (element.GetType().Name == "Double" && string.IsNullOrEmpty(subset))
                {
                    var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements", Method.GET);
                    req.AddQueryParameter("$select", "Name,Index,Attributes");
                    // Whole doubles format as plain digits, so 5.0 becomes the filter "Index eq
                    // 5".
                    req.AddQueryParameter("$filter", "Index eq " + element);

                    var res = await ExecuteAsync(req, true);
                    var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                    // When no element has that index, the empty list makes this line throw, which
                    // the outer catch reports as "Error getting dimension element".
                    return lr.Value[0];
                }
                else if (element.GetType().Name == "Double" && !String.IsNullOrEmpty(subset))
                {
                    // Converts the 1-based position into a $skip. Example: 4 gives $skip=3 with
                    // $top=1, which returns the fourth subset element. A fractional value such as
                    // 2.5 fails to parse and is wrapped below.
                    var skip = Int32.Parse(element.ToString()) - 1;
                    skipStr = skip.ToString();

                    // Tries the private and public subset of that name together; a private match
                    // wins.
                    var res = await ExecuteSubsetRequest(collection =>
                    {
                        var subsetReq = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/" + collection + "('" + MemberHelper.EscapeURLName(subset) + "')/Elements", Method.GET);
                        subsetReq.AddQueryParameter("$select", "Name,Index,Attributes");
                        subsetReq.AddQueryParameter("$skip", skipStr);
                        subsetReq.AddQueryParameter("$top", "1");
                        return subsetReq;
                    }, true);

                    var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                    return lr.Value[0];
                }
                else
                {
                    var elementStr = element.ToString();

                    try
                    {
                        // GetElementByName throws an APIException carrying the status code, so the
                        // 404 filter below can match on both the direct and the queued path.
                        return await GetElementByName(dimension, hierarchy, elementStr);
                    }
                    catch (APIException ex) when (ex.StatusCode == (int)HttpStatusCode.NotFound && elementStr.Contains("^"))
                    {
                        // Retry once with the suffix after the final '^'.
                        var fallbackElement = elementStr.Substring(elementStr.LastIndexOf('^') + 1);
                        // A name ending in '^' leaves nothing to retry with, so the original 404
                        // is rethrown. Example: "Total^Jan" retries as "Jan", while "Total^"
                        // rethrows.
                        if (string.IsNullOrEmpty(fallbackElement))
                        {
                            throw;
                        }

                        return await GetElementByName(dimension, hierarchy, fallbackElement);
                    }
                }
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex) 
            {
                throw new APIException("Error getting dimension element", ex);
            }
        }

        /// <summary>
        /// Fetches one element by name with Name, Index and Attributes. It checks the status itself
        /// because a queued response is not passed through ResponseCheck.
        /// </summary>
        private async Task<Element> GetElementByName(string dimension, string hierarchy, string elementName)
        {
            var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(elementName) + "')", Method.GET);
            req.AddQueryParameter("$select", "Name,Index,Attributes");

            var res = await ExecuteAsync(req, true);
            if ((int)res.StatusCode < 200 || (int)res.StatusCode > 299)
            {
                throw ErrorFromResponse(res);
            }

            return Newtonsoft.Json.JsonConvert.DeserializeObject<Element>(res.Content);
        }

        /// <summary>
        /// Turns one element string per cube dimension into MDX member lists, one array slot per
        /// dimension. A one-part member uses the dimension name as its hierarchy; a two-part member
        /// supplies the hierarchy first. Example for dimension Period: "Jan" gives
        /// "[Period].[Period].[Jan]", and hierarchy H with element E gives "[Period].[H].[E]".
        /// Several members in one string are joined with commas.
        /// </summary>
        public string[] BuildTuple(string cubeName, params string[] elements) 
        {
            // The list excludes a leading Sandboxes dimension, so callers pass one element per
            // remaining dimension. A cube with Sandboxes and three others needs three elements.
            var dimensions = CubeDimensions(cubeName);

            if (dimensions.Length != elements.Length) 
            {
                throw new APIException(string.Format("There are {0} dimensions but {1} elements provided", dimensions.Length, elements.Length));
            }

            var tupleElements = new string[dimensions.Length];

            for (var i = 0; i < dimensions.Length; i++)
            {
                var elStr = elements[i];

                // MemberHelper decides how one cell entry splits into several members and how each
                // member splits into hierarchy and element; this code only handles the one-part
                // and two-part results.
                var members = MemberHelper.SplitMembers(elStr);
                string cellmemberstring = "";

                for (int j = 0; j < members.Length; j++)
                {
                    if (j > 0) 
                    {
                        cellmemberstring += ",";
                    }

                    var member = MemberHelper.SplitHierarchyElement(members[j]);

                    if (member.Length == 1)
                    {
                        cellmemberstring += string.Format("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(member[0]));
                    }
                    else if (member.Length == 2)
                    {
                        cellmemberstring += string.Format("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(member[0]), MemberHelper.EscapeMDXName(member[1]));
                    }
                    else
                    {
                        // Any other part count is reported as an invalid formula naming the
                        // offending member.
                        throw new APIException(string.Format("Invalid DBR formula. Error at {0}", members[j]));
                    }
                }

                tupleElements[i] = cellmemberstring;
            }

            return tupleElements;
        }

        /// <summary>
        /// Builds a one-tuple query for a single cell, using the same member expansion as
        /// BuildTuple. Example: cube Sales with dimensions Period and Version, elements "Jan" and
        /// "Actual", gives SELECT {([Period].[Period].[Jan],[Version].[Version].[Actual])} ON 0
        /// FROM [Sales].
        /// </summary>
        public string BuildMDX(string cubeName, params string[] elements)
        {
            var dimensions = CubeDimensions(cubeName);

            if (dimensions.Length != elements.Length)
            {
                // Unlike BuildTuple, a count mismatch here raises a plain Exception rather than an
                // APIException.
                throw new Exception(string.Format("There are {0} dimensions but {1} elements provided", dimensions.Length, elements.Length));
            }

            var strBuilder = new StringBuilder();
            strBuilder.Append("SELECT {(");
            for (var i = 0; i < dimensions.Length; i++)
            {
                var elStr = elements[i];

                var members = MemberHelper.SplitMembers(elStr);

                for (int j = 0; j < members.Length; j++)
                {
                    // A comma goes before every member except the very first of the whole tuple,
                    // across dimensions as well as within one.
                    if (i > 0 || j > 0) strBuilder.Append(",");

                    var member = MemberHelper.SplitHierarchyElement(members[j]);

                    if (member.Length == 1)
                    {
                        strBuilder.AppendFormat("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(member[0]));
                    }
                    else if (member.Length == 2)
                    {
                        strBuilder.AppendFormat("[{0}].[{1}].[{2}]", MemberHelper.EscapeMDXName(dimensions[i]), MemberHelper.EscapeMDXName(member[0]), MemberHelper.EscapeMDXName(member[1]));
                    }
                    else
                    {
                        throw new APIException(string.Format("Invalid DBR formula. Error at {0}", members[j]));
                    }
                }
            }

            // The doubled brace in the format string is an escaped literal '}', so this emits ")}
            // ON 0 FROM [Sales]" and closes both the tuple and the set.
            strBuilder.AppendFormat(")}} ON 0 FROM [{0}]", MemberHelper.EscapeMDXName(cubeName));

            return strBuilder.ToString();
        }

        /// <summary>
        /// Deletes the server cellset after reading, as keepCellset is false.
        /// </summary>
        public async Task<MDXResult> ExecuteMDX(string MDX)
        {
            return await ExecuteMDX(MDX, false);
        }

        /// <summary>
        /// Runs MDX and returns cells with ordinal, value, updateable and annotated flags,
        /// honouring the current sandbox and the batchable path. Servers at 11.6 or later are asked
        /// for the compact format, which MDXCompactResultConverter decodes; older servers get full
        /// JSON. Unless keepCellset is true, the server cellset is deleted once cells have come
        /// back.
        /// </summary>
        public async Task<MDXResult> ExecuteMDX(string MDX, bool keepCellset)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddQueryParameter("$expand", "Cells($select=Ordinal,Value,Updateable,Annotated)");

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                // Version gate. Example: ProductVersion "11.8.1" compares above "11.6" and takes
                // the compact branch, while "11.5.0" takes the full-JSON branch.
                if (VersionComparison("11.6") >= 0)
                {
                    // The request-level Accept replaces the client's default one, and the
                    // tm1.compact=v0 parameter selects the compact cell encoding.
                    req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none;tm1.compact=v0");

                    var res = await ExecuteAsync(req, true);

                    var settings = new Newtonsoft.Json.JsonSerializerSettings
                    {
                        Converters = new List<Newtonsoft.Json.JsonConverter>
                        {
                           new MDXCompactResultConverter()
                        },
                    };

                    var convResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXCompactResult>(res.Content, settings);

                    var result = convResult.Value;

                    int mdxCellCount = 0;
                    // The cellset is deleted only when cells came back. A null result is returned
                    // as is, so callers must handle it.
                    if (result != null)
                    {
                        if (result.Cells != null)
                        {
                            mdxCellCount = result.Cells.Length;

                            if (!keepCellset)
                            {
                                // CellsetDelete is async void, so this returns at once and a
                                // failed delete is only logged. With keepCellset true the caller
                                // owns the cellset and can read it with GetAxesFromCellset before
                                // deleting it.
                                CellsetDelete(result.ID);
                            }
                        }
                    }

                    _logger.Debug("ExecuteMDX on {0} returned {1} compact cells in {2}ms", Name, mdxCellCount, watch.ElapsedMilliseconds);
                    return result;
                }
                else
                {
                    var res = await ExecuteAsync(req, true);

                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXResult>(res.Content);

                    int mdxCellCount = 0;
                    if (result != null)
                    {
                        if (result.Cells != null)
                        {
                            mdxCellCount = result.Cells.Length;

                            if (!keepCellset)
                            {
                                CellsetDelete(result.ID);
                            }
                        }
                    }

                    _logger.Debug("ExecuteMDX on {0} returned {1} cells in {2}ms", Name, mdxCellCount, watch.ElapsedMilliseconds);
                    return result;
                }
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        /// <summary>
        /// Runs MDX on the direct path, never queued, and asks only for each cell's value and
        /// picklist data. The server cellset is deleted whenever cells are returned.
        /// </summary>
        public async Task<MDXResult> ExecuteMDXCheckPicklist(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddQueryParameter("$expand", "Cells($select=Value,HasPicklist,PicklistValues)");

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXResult>(res.Content);

                watch.Stop();

                int mdxCellCount = 0;
                if (result.Cells != null)
                {
                    mdxCellCount = result.Cells.Length;
                    CellsetDelete(result.ID);
                }

                _logger.Debug("ExecuteMDXCheckPicklist on {0} returned {1} cells in {2}ms", Name, mdxCellCount, watch.ElapsedMilliseconds);
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        /// <summary>
        /// Synchronous MDX run that reads only the row axis (Ordinal 1): each tuple's members with
        /// level, parent, element type, components and parents. No cells are requested.
        /// </summary>
        public Cellset ExecuteMDXRows(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();
                
                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // The nested $expand selects the axis whose Ordinal is 1 and walks Tuples, then
                // Members, then Element, so only the row headers come back.
                var expand = "Axes($filter=Ordinal eq 1;" +
                    "$expand=Tuples(" +
                    "$expand=Members(" +
                        "$expand=Level," +
                        "Parent," +
                        "Element($select=Type;$expand=Components,Parents)" +
                    ")" +
                "))";

                req.AddQueryParameter("$expand", expand);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                // Execute blocks the calling thread and makes at most two attempts.
                var res = Execute(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Cellset>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXRows on {0} completed in {1}ms", Name, watch.ElapsedMilliseconds);
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                watch.Stop();
                throw new APIException("Error executing MDX Rows", ex);
            }
        }

        /// <summary>
        /// Synchronous MDX run for a form layout. It reads the cube name, every axis with its
        /// hierarchies and dimension names, member details, and cell values with updateable and
        /// annotated flags, then deletes the cellset in the background.
        /// </summary>
        public Cellset ExecuteMDXActiveForm(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDX", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var expand = "Cube($select=Name)," +
                    "Axes($expand=Hierarchies($expand=Dimension($select=Name))," +
                        "Tuples($expand=Members(" +
                            "$expand=Level,Parent,Element($select=Type))))," +
                    "Cells($select=Value,Updateable,Annotated)";

                req.AddQueryParameter("$expand", expand);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = Execute(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Cellset>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXActiveForm on {0} completed in {1}ms", Name, watch.ElapsedMilliseconds);
                // Runs after deserialisation, so the result is complete before the server copy is
                // removed; a failed delete is only logged.
                CellsetDelete(result.ID);

                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                watch.Stop();
                throw new APIException("Error executing MDX for Active Form", ex);
            }
        }

        /// <summary>
        /// Evaluates an MDX set rather than a cellset, returning tuples with each member's level,
        /// parent and element type, on the batchable path.
        /// </summary>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpressionActiveForm(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var expand = "Tuples($expand=Members($expand=Level,Parent,Element($select=Type)))";

                req.AddQueryParameter("$expand", expand);

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req, true);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXSetExpression on {0} returned {1} elements in {2}ms", Name, result.Cardinality, watch.ElapsedMilliseconds);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("ExecuteMDXSetExpression MDX: {0}", TruncateForTrace(MDX));
                }
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        /// <summary>
        /// Same as ExecuteMDXSetExpression but without a tuple cap; each member carries only its
        /// name and attributes.
        /// </summary>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpressionNoLimit(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var expand = "Tuples($expand=Members($select=Name,Attributes))";

                req.AddQueryParameter("$expand", expand);

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req, true);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXSetExpression on {0} returned {1} elements in {2}ms", Name, result.Cardinality, watch.ElapsedMilliseconds);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("ExecuteMDXSetExpression MDX: {0}", TruncateForTrace(MDX));
                }
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        /// <summary>
        /// Returns at most the first 100 tuples, each member with name, unique name and attributes.
        /// </summary>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpression(string MDX)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // $top=100 caps only the tuples returned; the set itself is evaluated in full on
                // the server.
                var expand = "Tuples($top=100;" +
                                "$expand=Members($select=Name,UniqueName,Attributes)" +
                            ")";

                req.AddQueryParameter("$expand", expand);

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req, true);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXSetExpression on {0} returned {1} elements in {2}ms", Name, result.Cardinality, watch.ElapsedMilliseconds);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("ExecuteMDXSetExpression MDX: {0}", TruncateForTrace(MDX));
                }
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        /// <summary>
        /// Evaluates an MDX set. The caller picks the tuple cap and whether the request may be
        /// queued, and each member's hierarchy unique name and Type eq 2 element attributes are
        /// expanded.
        /// </summary>
        public async Task<MDXSetExpressionResult> ExecuteMDXSetExpression(string MDX, int tuplesLimit, bool batch)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDXSetExpression", Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // A limit of 0 or less means no cap, and that branch also expands each member's
                // localized attributes.
                if (tuplesLimit > 0) 
                {
                    req.AddQueryParameter("$expand", "Tuples($top=" + tuplesLimit + ";$expand=Members($select=Name,Attributes;$expand=Hierarchy($select=UniqueName;$expand=ElementAttributes($filter=Type eq 2))))");
                }
                else 
                {
                    req.AddQueryParameter("$expand", "Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes,Hierarchy($select=UniqueName;$expand=ElementAttributes($filter=Type eq 2))))");
                }
                
                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                // With batch true and batching enabled, an error comes back as a plain response,
                // and its body will not match the expected result.
                var res = await ExecuteAsync(req, batch);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXSetExpressionResult>(res.Content);

                watch.Stop();
                _logger.Debug("ExecuteMDXSetExpression on {0} returned {1} elements in {2}ms", Name, result.Cardinality, watch.ElapsedMilliseconds);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("ExecuteMDXSetExpression MDX: {0}", TruncateForTrace(MDX));
                }
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX", ex);
            }
        }

        public async Task UpdateCubeCell(IDB dbFormula)
        {
            await UpdateCubeCell(dbFormula, false);
        }

        /// <summary>
        /// Writes one cell. Each tuple member becomes a Dimensions/Hierarchies/Elements path with
        /// names escaped, and the value is sent as its ToString text. With batch true the write can
        /// be queued, so the awaited response is not status-checked.
        /// </summary>
        public async Task UpdateCubeCell(IDB dbFormula, bool batch)
        {
            var payload = new TM1CellUpdateRequest();

            var tuple = new TM1Tuple();
            tuple.Tuple = new List<string>();

            foreach(var member in dbFormula.Tuple)
            {
                // Members are added in tuple order, and the server matches them to the cube's
                // dimensions.
                tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(member.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(member.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(member.Element) + "')");
            }

            payload.Cells = new List<TM1Tuple>();
            payload.Cells.Add(tuple);
            payload.Value = dbFormula.Value.ToString();

            try
            {
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(dbFormula.Cube) + "')/tm1.Update", Method.POST);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var cellJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                // Logs the full payload only at Trace and its length at Debug, so normal logging
                // stays small.
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("UpdateCubeCell: payload for {0}/{1}: {2}", Name, dbFormula.Cube, TruncateForTrace(cellJson));
                }
                else if (LogsAt(LogLevel.Debug))
                {
                    _logger.Debug("UpdateCubeCell: payload length for {0}/{1}: {2}", Name, dbFormula.Cube, cellJson.Length);
                }

                req.AddParameter("application/json", cellJson, ParameterType.RequestBody);
                // On the direct path failures throw; a queued write comes back unchecked, so its
                // error status is raised here.
                var res = await ExecuteAsync(req, batch);
                if (res.StatusCode >= HttpStatusCode.BadRequest) throw ErrorFromResponse(res);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating a cell value", ex);
            }
        }

        /// <summary>
        /// Writes one value to many cells of the same cube in a single update. The cube is taken
        /// from the first entry, so every entry must belong to it. The request always goes direct.
        /// </summary>
        public async Task UpdateCubeCells(List<IDB> dbs, string value)
        {
            // An empty list fails here with ArgumentOutOfRangeException, before the try, so it is
            // not wrapped as an APIException.
            var cube = dbs[0].Cube;

            var payload = new TM1CellUpdateRequest();
            payload.Cells = new List<TM1Tuple>();
            for (int i = 0; i < dbs.Count; i++)
            {

                var tuple = new TM1Tuple();
                tuple.Tuple = new List<string>();

                foreach (var member in dbs[i].Tuple)
                {
                    tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(member.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(member.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(member.Element) + "')");
                }

                payload.Cells.Add(tuple);
            }

            payload.Value = value;

            try
            {
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update", Method.POST);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var cellJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                req.AddParameter("application/json", cellJson, ParameterType.RequestBody);
                await ExecuteAsync(req);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating a cell value", ex);
            }
        }

        /// <summary>
        /// Posts a caller-built payload to the instance-wide Update action, so each cell in it
        /// names its own cube. It always goes direct, with the sandbox parameter when one is set.
        /// </summary>
        public async Task UpdateCubeCells(TM1CellUpdateRequest cellsPayload)
        {
            try
            {
                var req = new RestRequest("Update", Method.POST);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]") req.AddQueryParameter("!sandbox", Sandbox);

                var cellsJson = Newtonsoft.Json.JsonConvert.SerializeObject(cellsPayload);
                req.AddParameter("application/json", cellsJson, ParameterType.RequestBody);
                await ExecuteAsync(req);
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating a cell value", ex);
            }
        }

        /// <summary>
        /// Runs a process with the given parameters and returns its result, including its error log
        /// entry. Anything other than CompletedSuccessfully triggers a fetch of the log content into
        /// ErrorLogFile.Content. Failures are logged with the process name and rethrown as
        /// APIException.
        /// </summary>
        public async Task<ProcessExecuteResult> ExecuteProcess(string processName, List<ExecuteProcessParameter> parameters)
        {
            var payload = new ExecuteProcessRequest();
            payload.Parameters = parameters;

            try
            {
                // The process name is escaped. ExecuteWithReturn plus the ErrorLogFile expand
                // makes the server report the status and the log file name in one reply.
                var req = new RestRequest("Processes('" + MemberHelper.EscapeURLName(processName) + "')/tm1.ExecuteWithReturn?$expand=ErrorLogFile", Method.POST);
                var jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                req.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);
                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ProcessExecuteResult>(res.Content);

                if (result.ProcessExecuteStatusCode == ProcessExecuteStatusCode.CompletedSuccessfully)
                {
                    return result;
                }

                // A log fetch failure does not fail the call: its message is stored as the log
                // content instead.
                if (result.ErrorLogFile != null && !string.IsNullOrEmpty(result.ErrorLogFile.Filename))
                {
                    try
                    {
                        var logContent = await GetErrorLog(result.ErrorLogFile.Filename);
                        result.ErrorLogFile.Content = logContent;
                    }
                    catch (Exception logEx)
                    {
                        result.ErrorLogFile.Content = string.Format("Unable to retrieve log file {0}: {1}", result.ErrorLogFile.Filename, logEx.Message);
                    }
                }

                return result;
            }
            catch(APIException apiEx)
            {
                _logger.Error(apiEx, "Could not execute TI process {0} on {1}", processName, Name);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not execute TI process {0} on {1}", processName, Name);
                throw new APIException("Error executing a process", ex);
            }
        }

        /// <summary>
        /// Returns the log file text exactly as the server sends it.
        /// </summary>
        public async Task<string> GetErrorLog(string errorLogName) 
        {
            try
            {
                var req = new RestRequest("ErrorLogFiles('" + errorLogName + "')/Content", Method.GET);

                var res = await ExecuteAsync(req);

                return res.Content;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting a log file", ex);
            }
        }

        /// <summary>
        /// Fire-and-forget removal of a server cellset. Callers cannot await it, so every failure
        /// is caught and logged as a warning, and the caller never sees an exception.
        /// </summary>
        public async void CellsetDelete(string id) 
        {
            //If the Id has not been get at the first place it will try to get the empty cellset and return a mistery exception.
            if (string.IsNullOrEmpty(id)) 
            {
                return;
            }

            try
            {
                var req = new RestRequest("Cellsets('" + id + "')", Method.DELETE);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]") req.AddQueryParameter("!sandbox", Sandbox);

                // Goes direct, so a 404 or another failure throws inside the try and is logged
                // below.
                await ExecuteAsync(req);
            }
            catch (APIException apiEx)
            {
                _logger.Warn(apiEx, "Could not delete cellset {0} on {1}", id, Name);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not delete cellset {0} on {1}", id, Name);
            }
        }

        /// <summary>
        /// Configuration must come first, because LoadCubes' callers and VersionComparison depend
        /// on it; each step takes the shared semaphore on its own.
        /// </summary>
        public async Task Load()
        {
            _logger.Debug("Loading configuration for {0}", Name);
            await Configuration();

            _logger.Debug("Loading cubes for {0}", Name);
            await LoadCubes();
        }

        /// <summary>
        /// Returns the cached configuration when present, without locking. Otherwise it fetches it
        /// while holding the process-wide semaphore. The release sits in finally, so a failed fetch
        /// never blocks later Configuration or LoadCubes calls.
        /// </summary>
        public async Task<Configuration> Configuration()
        {
            if (_configuration != null)
            {
                _logger.Debug("Configuration: using cached configuration for {0}", Name);
                return _configuration;
            }
            
            _logger.Trace("Configuration: waiting for semaphore for {0}", Name);
            // The semaphore is static, so a first-time fetch on one Instance waits for any other
            // Instance's Configuration or LoadCubes in progress.
            await _semaphoreSlim.WaitAsync();
            _logger.Trace("Configuration: semaphore acquired for {0}", Name);

            try
            {
                _logger.Debug("Configuration: requesting configuration for {0}", Name);

                var req = new RestRequest("Configuration?$select=*", Method.GET);

                var res = await ExecuteAsync(req);
                _logger.Debug("Configuration: request for {0} completed with status {1}", Name, res.StatusCode);

                // The result is cached even if deserialisation yields null, and a null cache entry
                // causes a refetch on the next call.
                _configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<Configuration>(res.Content);

                return _configuration;
            }
            catch (APIException ex)
            {
                _logger.Debug(ex, "Configuration: request for {0} failed. {1}", Name, DescribeAuthState());
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not load configuration for {0}", Name);
                throw new APIException(string.Format("Error getting TM1 configuration for {0}", Name), ex);
            }
            finally
            {
                _logger.Trace("Configuration: releasing semaphore for {0}", Name);
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns an attribute's type from a per-hierarchy cache, loading the hierarchy's
        /// attributes on the first miss. Names are compared ignoring case. A missing attribute
        /// raises a plain Exception that asks the user to refresh.
        /// </summary>
        public async Task<string> GetHierarchyAttributeType(string dimension, string hierarchy, string attribute)
        {
            // The cache key is the dimension and hierarchy names joined with no separator,
            // compared ignoring case.
            var dimensionHierarchy = dimension + hierarchy;

            string attributeType = null;

            if (_dimensionHierarchyAttributes.ContainsKey(dimensionHierarchy))
            {
                var elementAttribute = _dimensionHierarchyAttributes[dimensionHierarchy].Find(x => x.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase));

                if (elementAttribute == null)
                {
                    throw new Exception("Unable to find attribute: " + attribute + ". Try to refresh TM1 objects in Slice.");
                }

                attributeType = elementAttribute.Type;
            }
            else
            {
                var attributes = await GetHierarchyAttributes(dimension, hierarchy);

                for (var i = 0; i < attributes.Count(); i++)
                {
                    // Stored names have whitespace removed by MemberHelper.RemoveWhiteSpace before
                    // caching, so callers must pass the attribute name in that form for the match
                    // below.
                    attributes[i].Name = MemberHelper.RemoveWhiteSpace(attributes[i].Name);
                }

                // If another thread cached the same hierarchy first, TryAdd keeps that list and
                // the lookup below reads it.
                _dimensionHierarchyAttributes.TryAdd(dimensionHierarchy, attributes);

                var elementAttribute = _dimensionHierarchyAttributes[dimensionHierarchy].Find(x => x.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase));

                if (elementAttribute == null)
                {
                    throw new Exception("Unable to find attribute: " + attribute + ". Try to refresh TM1 objects in Slice.");
                }

                attributeType = elementAttribute.Type;
            }

            return attributeType;
        }

        /// <summary>
        /// Per-hierarchy attribute lists used by GetHierarchyAttributeType; it is emptied only by
        /// ClearDimensionHierarchyAttributesCache.
        /// </summary>
        private ConcurrentDictionary<string, List<ElementAttribute>> _dimensionHierarchyAttributes = new ConcurrentDictionary<string, List<ElementAttribute>>(StringComparer.OrdinalIgnoreCase);

        public void ClearDimensionHierarchyAttributesCache()
        {
            _dimensionHierarchyAttributes.Clear();
        }

        public void ClearCubesCache()
        {
            _cubeCache.Clear();
        }

        /// <summary>
        /// Returns the cached cubes when any are cached. Otherwise it fetches every cube with its
        /// dimensions, hierarchies and default members under the shared semaphore and refills the
        /// cache. A cube whose first dimension is Sandboxes is flagged, and that dimension is left
        /// out of DimensionCount.
        /// </summary>
        public async Task<Cube[]> LoadCubes()
        {
            // The empty check runs without the semaphore, so after Login clears the cache a
            // concurrent caller also fetches.
            if (_cubeCache.Count > 0)
            {
                return _cubeCache.Values.ToArray();
            }

            _logger.Debug("LoadCubes: cubes cache for {0} is empty, requesting cubes", Name);

            await _semaphoreSlim.WaitAsync();

            try
            {
                var req = new RestRequest("Cubes", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");
                req.AddQueryParameter("$select", "Name,LastDataUpdate,LastSchemaUpdate");
                // Each dimension's default hierarchy and default member come back in the same
                // call, so later code can read them without extra requests.
                req.AddQueryParameter("$expand", "Dimensions($select=Name;$expand=Hierarchies($select=Name),DefaultHierarchy($select=Name;$expand=DefaultMember($select=Name)))");

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Cube>>(res.Content);

                // Cleared just before refilling, so a failed fetch above leaves the previous
                // contents in place.
                _cubeCache.Clear();

                foreach (var cube in lr.Value)
                {
                    cube.DimensionCount = cube.Dimensions.Length;

                    // Example: dimensions [Sandboxes, Year, Account] give DimensionCount 2 and
                    // HasSandboxDimension true; [Year, Account] gives 2 and false.
                    if (cube.DimensionCount > 0 && cube.Dimensions[0].Name == "Sandboxes")
                    {
                        cube.HasSandboxDimension = true;
                        cube.DimensionCount--;
                    }

                    _cubeCache.Add(cube.Name, cube);
                }

                return lr.Value;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not load cubes for {0}", Name);
                throw new APIException(string.Format("Error getting TM1 cubes for {0}", Name), ex);
            }
            finally
            {
                // Released in finally, so a failed cube fetch does not block Configuration or
                // later LoadCubes calls.
                _semaphoreSlim.Release();
            }
        }
        
        /// <summary>
        /// Returns a cube's dimension names without a leading Sandboxes dimension. The list is
        /// derived once from the cube cache, then served from _cubeDimensionsCache. A cube missing
        /// from the cube cache throws, so LoadCubes must have run and must include it.
        /// </summary>
        public string[] CubeDimensions(string cubeName)
        {
            string[] dimensions;

            // Lock-free fast path for cubes already derived.
            if (_cubeDimensionsCache.TryGetValue(cubeName, out dimensions))
            {
                return dimensions;
            }

            lock (_lock)
            {
                // Checked again inside the lock because another thread may have derived the list
                // while this one waited.
                if (_cubeDimensionsCache.TryGetValue(cubeName, out dimensions))
                {
                    return dimensions;
                }

                if (_cubeCache.ContainsKey(cubeName))
                {
                    var cubeDims = new List<string>();

                    var cacheCube = _cubeCache[cubeName];

                    for (var i = 0; i < cacheCube.Dimensions.Length; i++)
                    {
                        var dim = cacheCube.Dimensions[i];

                        // Only position 0 is tested, matching how LoadCubes detects the sandbox
                        // dimension. Example: [Sandboxes, Year, Account] yields [Year, Account].
                        if (i == 0 && dim.Name == "Sandboxes")
                        {
                            // Skip Sandboxes
                            continue;
                        }

                        cubeDims.Add(dim.Name);
                    }

                    dimensions = cubeDims.ToArray();
                    // GetOrAdd returns whichever array was stored first, so every caller shares
                    // one array per cube.
                    dimensions = _cubeDimensionsCache.GetOrAdd(cubeName, dimensions);

                    _logger.Trace("Cached dimensions for {0}/{1}: {2}", Name, cubeName, string.Join(", ", dimensions));

                    return dimensions;
                }
            }

            // Reached when the cube is not cached. A cube added on the server appears only after
            // the cube cache is reloaded.
            throw new APIException(string.Format("{0} not found in server, refresh with Alt+F10 if it has been added", cubeName));
        }

        /// <summary>
        /// Lists every process with its name and parameter definitions only.
        /// </summary>
        public async Task<TIProcess[]> GetProcesses()
        {
            try
            {
                var req = new RestRequest("Processes", Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddQueryParameter("$select", "Name,Parameters");

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<TIProcess>>(res.Content);

                return lr.Value;
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting processes", ex);
            }
        }

        public async Task<TIProcess> GetProcess(string name)
        {
            try
            {
                var req = new RestRequest("Processes('" + name + "')", Method.GET);
                req.AddQueryParameter("$select", "Name,Parameters");

                var res = await ExecuteAsync(req);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<TIProcess>(res.Content);
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting a single process", ex);
            }
        }

        /// <summary>
        /// Returns an element's attribute values as a case-insensitive dictionary; numbers arrive
        /// as their string form. With batching on, the request may be queued, and an error body
        /// then fails to deserialise and is wrapped below.
        /// </summary>
        public async Task<Dictionary<string, string>> GetElementAttribute(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Attributes", Method.GET);

                var res = await ExecuteAsync(req, true);

                var attributes = new Dictionary<string, string>(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(res.Content), StringComparer.OrdinalIgnoreCase);

                return attributes;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting element attributes", ex);
            }
        }

        /// <summary>
        /// Downloads an absolute URL into a file. A full Uri makes the client ignore its
        /// BaseUrl/Name/ base. Credentials are attached, the whole payload is held in memory before
        /// writing, and any failure, including file errors, is wrapped with the URL.
        /// </summary>
        public void Download(string url, string path)
        {
            try
            {
                var req = new RestRequest(new Uri(url), Method.GET);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                AddAuthorizationAndCookies(req);

                var response = RClient.Execute(req);
                // An error status is raised instead of writing its body to the path.
                if (!response.IsSuccessful) throw ErrorFromResponse(response);

                File.WriteAllBytes(path, response.RawBytes);
            }
            catch (Exception ex)
            {
                throw new APIException("Error downloading file: " + url, ex);
            }
        }

        /// <summary>
        /// Posts a caller-built list of batch entries as one $batch on the direct path and
        /// deserialises each response body as Z. T is the body type of the entries. Example:
        /// BatchUpdateCubeCells sends T as TM1CellUpdateRequest with Z as ResponseBody, and the
        /// entry ids let callers match responses to inputs.
        /// </summary>
        public async Task<BatchResponses<Z>> Batch<T, Z>(List<BatchRequest<T>> requests)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("$batch", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // Null members are dropped, so GET entries without a body serialise as just id,
                // method and url.
                var body = Newtonsoft.Json.JsonConvert.SerializeObject(requests,
                    Newtonsoft.Json.Formatting.None,
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                    });

                body = "{\"requests\":" + body + "}";

                req.AddParameter("application/json", body, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                _logger.Debug("Batch: $batch with {0} requests on {1} completed in {2}ms", requests.Count, Name, watch.ElapsedMilliseconds);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<BatchResponses<Z>>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing $batch request", ex);
            }
            finally 
            {
                watch.Stop();
            }
        }

        /// <summary>
        /// Posts an already serialised $batch envelope; ExecuteBatch is its only caller. Failures
        /// of the outer POST throw as APIException so ExecuteBatch can fail the whole batch.
        /// </summary>
        private async Task<BatchResponses<Z>> Batch<Z>(string requestsBody)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("$batch", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddParameter("application/json", requestsBody, ParameterType.RequestBody);
                // A request-level Accept replaces the client's default Accept header for this call
                // only.
                req.AddHeader("Accept", "");

                var res = await ExecuteAsync(req);

                _logger.Debug("Batch: $batch on {0} completed in {1}ms", Name, watch.ElapsedMilliseconds);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<BatchResponses<Z>>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Batch. Error executing $batch request", ex);
            }
            finally 
            {
                watch.Stop();
            }
        }

        /// <summary>
        /// Sends one update entry per cell in a single $batch so that each cell succeeds or fails
        /// on its own. All entries use the first cell's cube. The entry id is the list index, so
        /// response "3" belongs to dbs[3]. An empty list returns null without contacting the
        /// server.
        /// </summary>
        public async Task<BatchResponses<ResponseBody>> BatchUpdateCubeCells<T>(List<IDB> dbs)
        {
            if (dbs.Count == 0) { return null; }

            var cube = dbs[0].Cube;

            var requests = new List<BatchRequest<TM1CellUpdateRequest>>();
            for (var i = 0; i < dbs.Count; i++)
            {
                var batchRequest = new BatchRequest<TM1CellUpdateRequest>();

                var payload = new TM1CellUpdateRequest();

                var tuple = new TM1Tuple();
                tuple.Tuple = new List<string>();

                foreach (var member in dbs[i].Tuple)
                {
                    tuple.Tuple.Add("Dimensions('" + MemberHelper.EscapeURLName(member.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(member.Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(member.Element) + "')");
                }

                payload.Cells = new List<TM1Tuple>();
                payload.Cells.Add(tuple);
                payload.Value = dbs[i].Value.ToString();

                batchRequest.body = payload;
                batchRequest.method = "POST";

                // Servers at 12.2 or later get a URL relative to the instance; older ones need the
                // /api/v1/ prefix inside batch entries.
                if (VersionComparison("12.2") >= 0)
                {
                    batchRequest.url = "Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update";
                }
                else
                {
                    batchRequest.url = "/api/v1/Cubes('" + MemberHelper.EscapeURLName(cube) + "')/tm1.Update";
                }

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    // The sandbox goes straight into the entry's URL, because batch entries carry
                    // no separate query parameters.
                    batchRequest.url = batchRequest.url + "?!sandbox=" + Sandbox;
                }

                batchRequest.id = i.ToString(); // Using the same value as index to easely find corresponding cell

                requests.Add(batchRequest);
            }

            try
            {
                return await Batch<TM1CellUpdateRequest, ResponseBody>(requests);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating a cell value", ex);
            }
        }

        /// <summary>
        /// Returns the user of the current session.
        /// </summary>
        public async Task<User> ActiveUser()
        {
            try
            {
                var req = new RestRequest("ActiveUser", Method.GET);

                var response = await ExecuteAsync(req);

                var activeUser = Newtonsoft.Json.JsonConvert.DeserializeObject<User>(response.Content);

                return activeUser;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting active user", ex);
            }
        }

        public async Task<MDXResult> GetCellProperties(string MDX)
        {
            return await GetCellProperties(MDX, false);
        }

        /// <summary>
        /// Runs MDX and returns every cell property plus drill-through scripts, on the direct path.
        /// With forceBase set, the current sandbox is ignored and base data is read. It returns
        /// null when the server sends no cells.
        /// </summary>
        public async Task<MDXResult> GetCellProperties(string MDX, bool forceBase)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                var req = new RestRequest("ExecuteMDX", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // $select=* asks for every cell property, and DrillthroughScripts is named as well
                // because the wildcard does not include it; its links feed ExecuteMDXDrillThrough.
                req.AddQueryParameter("$expand", "Cells($select=*,DrillthroughScripts)");

                if (!forceBase && !string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var body = new { MDX = MDX };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXResult>(res.Content);

                // No cells gives a null result rather than an empty one, and the MDX is logged at
                // Trace to help diagnose it.
                if (result.Cells == null)
                {
                    _logger.Debug("GetCellProperties on {0} returned no cells, MDX length {1}", Name, MDX == null ? 0 : MDX.Length);

                    if (LogsAt(LogLevel.Trace))
                    {
                        _logger.Trace("GetCellProperties MDX: {0}", TruncateForTrace(MDX));
                    }

                    return null;
                }

                watch.Stop();
                _logger.Debug("GetCellProperties on {0} completed in {1}ms, MDX length {2}", Name, watch.ElapsedMilliseconds, MDX == null ? 0 : MDX.Length);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("GetCellProperties MDX: {0}", TruncateForTrace(MDX));
                }
                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MDX:" + MDX, ex);
            }
        }

        /// <summary>
        /// Writes a stored document's bytes to a file. The url is the document's path relative to
        /// the instance, and "/Document/Content" is appended to reach the binary.
        /// </summary>
        public void DownloadApplication(string url, string path)
        {
            try
            {
                var req = new RestRequest(url + "/Document/Content", Method.GET);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                AddAuthorizationAndCookies(req);

                var response = RClient.Execute(req);
                // An error status is raised instead of writing its body to the path.
                if (!response.IsSuccessful) throw ErrorFromResponse(response);

                File.WriteAllBytes(path, response.RawBytes);
            }
            catch (Exception ex)
            {
                throw new APIException("Error downloading file: " + url, ex);
            }
        }

        /// <summary>
        /// Reads the document entity, without its binary content, below the given path.
        /// </summary>
        public async Task<Document> GetApplicationMetadata(string url)
        {
            try
            {
                var req = new RestRequest(url + "/Document", Method.GET);

                var res = await ExecuteAsync(req);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Document>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting application metadata", ex);
            }
        }

        /// <summary>
        /// Fetches the whole Applications folder tree in one request, because the server caps
        /// expansion depth. The URL nests Contents expansions ten levels deep, with private
        /// contents attached at each level.
        /// </summary>
        public async Task<Content> GetApplications()
        {
            //TM1 doesn't allow an unlimited depth
            var maxDepth = 10;

            //Get the Applications content, only select the ID and Name, then expand the Applications folder and the first level of subfolders.
            var url = "/Contents('Applications')?$select=ID,Name&$expand=tm1.Folder/Contents";

            // Opens nine nested Contents expansions below the first one, giving ten public levels
            // in total.
            for (var i = 0; i < maxDepth - 1; i++)
            {
                url = url + "($select=ID,Name;$expand=tm1.Folder/Contents";
            }

            // Each pass closes one open bracket, innermost first, and attaches a PrivateContents
            // expansion nested j levels deep. The deepest folders therefore get a bare
            // PrivateContents, and shallower ones get deeper private trees. With a maxDepth of 3
            // the second pass would append a PrivateContents holding one further PrivateContents
            // level. After nine passes every opened bracket is closed.
            for (var j = 0; j < maxDepth - 1; j++)
            {
                url = url + "),tm1.Folder/PrivateContents";
                for (var k = 0; k < j; k++)
                {
                    url = url + "($select=ID,Name;$expand=tm1.Folder/PrivateContents";
                }

                for (var l = 0; l < j; l++)
                {
                    url = url + ")";
                }
            }

            try
            {
                var req = new RestRequest(url, Method.GET);

                var res = await ExecuteAsync(req);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting TM1 applications", ex);
            }
        }

        /// <summary>
        /// Reads one document with its Document entity expanded. Every path entry but the last is
        /// used verbatim as a folder id. The last is a document name, which ApplicationDocumentId
        /// turns into the id the server stores.
        /// </summary>
        public async Task<Content> GetApplication(string[] applicationPathArray)
        {
            var url = "";

            for (var i = 0; i < applicationPathArray.Length; i++)
            {
                if (i < applicationPathArray.Length - 1)
                {
                    url = url + "/Contents('" + applicationPathArray[i] + "')";
                }
                else
                {
                    // Only the last segment is converted, since folder ids equal their names while
                    // document ids depend on the server version.
                    url = url + "/Contents('" + ApplicationDocumentId(applicationPathArray[i]) + "')";
                }
            }
            url += "?$expand=Document";

            try
            {
                var req = new RestRequest(url, Method.GET);

                var res = await ExecuteAsync(req);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting TM1 application document", ex);
            }
        }

        /// <summary>
        /// Reads the tree below a given folder path. Each entry is used verbatim as a folder id,
        /// and nine more levels are expanded, each also asking for the ID of the document a
        /// reference points to.
        /// </summary>
        public async Task<Content> GetApplications(string[] applicationPathArray)
        {
            var url = "";

            try
            {

                foreach (var folder in applicationPathArray)
                {
                    url = url + "/Contents('" + folder + "')";
                }

                url += "?$select=ID,Name&$expand=tm1.Folder/Contents";
            }
            catch(Exception ex)
            {
                throw new APIException("Error building application URL.", ex);
            }

            //TM1 doesn't allow an unlimited depth
            var maxDepth = 10;
            // Opens nine nested levels; the loop below closes them with exactly nine brackets.
            for (var i = 0; i < maxDepth - 1; i++)
            {
                url = url + "($select=ID,Name;$expand=tm1.DocumentReference/Document($select=ID);$expand=tm1.Folder/Contents";
            }

            for (var j = 0; j < maxDepth - 1; j++)
            {
                url = url + ")";
            }

            try
            {
                var req = new RestRequest(url, Method.GET);

                var res = await ExecuteAsync(req);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Content>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting TM1 applications", ex);
            }
        }

        /// <summary>
        /// Same request as DownloadApplication, but it returns the bytes instead of writing a file.
        /// </summary>
        public byte[] DownloadApplicationBytes(string url)
        {
            try
            {
                var req = new RestRequest(url + "/Document/Content", Method.GET);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                AddAuthorizationAndCookies(req);

                var response = RClient.Execute(req);
                if (!response.IsSuccessful) throw ErrorFromResponse(response);
                return response.RawBytes;
            }
            catch (Exception ex)
            {
                throw new APIException("Error downloading file: " + url, ex);
            }
        }

        /// <summary>
        /// Runs a drill-through link taken from a cell's DrillthroughScripts and returns the
        /// scripts it lists, under the current sandbox.
        /// </summary>
        public async Task<DrillthroughScript[]> ExecuteMDXDrillThrough(string drillThroughLink)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                // The link is used as the resource, so it must be relative to BaseUrl/Name/ as the
                // server gave it.
                var req = new RestRequest(drillThroughLink, Method.GET);

                if (!string.IsNullOrEmpty(Sandbox) && Sandbox != "[Base]")
                {
                    req.AddQueryParameter("!sandbox", Sandbox);
                }

                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<DrillthroughScript>>(res.Content);

                watch.Stop();

                _logger.Debug("ExecuteMDXDrillThrough on {0} completed in {1}ms, link length {2}", Name, watch.ElapsedMilliseconds, drillThroughLink == null ? 0 : drillThroughLink.Length);
                if (LogsAt(LogLevel.Trace))
                {
                    _logger.Trace("ExecuteMDXDrillThrough link: {0}", TruncateForTrace(drillThroughLink));
                }
                return result.Value;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing ExecuteMDXDrillThrough.", ex);
            }
        }

        /// <summary>
        /// Returns null when the element exists, or otherwise an error message for display; it
        /// never throws.
        /// </summary>
        public async Task<string> CheckDimensionElement(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Name", Method.GET);

                var res = await ExecuteAsync(req, true);

                // Error statuses arrive here only from the queued path, or after two 502s on the
                // direct path. Other direct errors throw, and the catch below turns them into
                // their message.
                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    return ErrorFromResponse(res).Message;
                }

                return null;
            }
            catch (Exception ex)
            {
                // Any failure, including a body that is not the expected error JSON, is reported
                // through its message instead of thrown.
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns null when the hierarchy exists, or otherwise an error message; it never throws.
        /// </summary>
        public async Task<string> CheckDimensionHierarchy(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')?$select=Name", Method.GET);

                var res = await ExecuteAsync(req, true);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    return ErrorFromResponse(res).Message;
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns null when the element is in the subset, or otherwise an error message.
        /// privateSubset chooses the collection; unlike ExecuteSubsetRequest, only one collection
        /// is tried.
        /// </summary>
        public async Task<string> CheckSubsetElement(string dimension, string hierarchy, string subset, string element, bool privateSubset = false)
        {
            try
            {
                var collection = privateSubset ? "PrivateSubsets" : "Subsets";
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/" + collection + "('" + MemberHelper.EscapeURLName(subset) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Name", Method.GET);

                var res = await ExecuteAsync(req, true);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    return ErrorFromResponse(res).Message;
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the first element in the server's order, with only its name. An empty hierarchy
        /// leaves an empty list, and the index error is wrapped below.
        /// </summary>
        public async Task<Element> GetFirstElement(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements?$top=1&$select=Name", Method.GET);

                var res = await ExecuteAsync(req, true);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                return lr.Value[0];
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting first dimension (" + dimension + ":" + hierarchy + ") element", ex);
            }
        }

        /// <summary>
        /// Returns an Element with only Index filled in.
        /// </summary>
        public async Task<Element> GetElementIndex(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Index", Method.GET);

                var res = await ExecuteAsync(req, true);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Element>(res.Content);
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex) 
            {
                throw new APIException("Error getting index of " + element + " element in dimension " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Reads the element count as plain text through the /$value path.
        /// </summary>
        public async Task<int> GetHierarchySize(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Cardinality/$value", Method.GET);

                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req, true);

                // On the queued path a failed call returns an error body, and Int32.Parse rejects
                // it; that surfaces as the wrapped APIException.
                return Int32.Parse(res.Content);
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex) 
            {
                throw new APIException("Error getting size of " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Counts the hierarchy's levels through /$count, returned as plain text.
        /// </summary>
        public async Task<int> GetHierarchyLevelsNumber(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Levels/$count", Method.GET);

                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req, true);

                return Int32.Parse(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting number of levels in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Returns an Element with only Type filled in.
        /// </summary>
        public async Task<Element> GetElementType(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')?$select=Type", Method.GET);

                var res = await ExecuteAsync(req, true);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Element>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting type of " + element + " element in dimension " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Fetches name, type, level, index and attributes in one call.
        /// </summary>
        public async Task<Element> GetElementDetails(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')", Method.GET);

                req.AddQueryParameter("$select", "Name,Type,Level,Index,Attributes");

                var res = await ExecuteAsync(req, true);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Element>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting details of " + element + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Returns the index-th child of a consolidated element, counting from 1, or null when the
        /// index is past the last child.
        /// </summary>
        public async Task<Element> GetElementComponent(string dimension, string hierarchy, string element, int index)
        {
            try
            {
                // 1-based to $skip. Example: index 1 gives $skip=0 and index 3 gives $skip=2, each
                // with $top=1.
                var strIndex = (index - 1).ToString();

                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Components?$select=Name&$top=1&$skip=" + strIndex, Method.GET);

                var res = await ExecuteAsync(req, true);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                // Past the last component the server returns an empty list rather than an error,
                // and that is mapped to null.
                if (lr.Value.Length == 0)
                {
                    return null;
                }

                return lr.Value[0];
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex) 
            {
                throw new APIException("Error getting component #" + index.ToString() + " of " + element + " element in dimension " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Counts an element's direct children through /$count, returned as plain text.
        /// </summary>
        public async Task<int> GetElementComponentsNumber(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Components/$count", Method.GET);

                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req, true);

                return Int32.Parse(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting number of components of " + element + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Tests whether one element is a direct child of another by addressing it inside the
        /// parent's Components. A 2xx answer means yes. A 404 whose message mentions "collection of
        /// type 'Element'" means no. Any other failure, including 404s without that phrase, is
        /// raised.
        /// </summary>
        public async Task<bool> ElementIsComponent(string dimension, string hierarchy, string componentElement, string consolidatedElement)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(consolidatedElement) + "')/Components('" + MemberHelper.EscapeURLName(componentElement) + "')?$select=Name", Method.GET);

                var res = await ExecuteAsync(req, true);

                // Needed because a queued response is not status-checked; this gives both paths
                // the same APIException with status code for the filter below.
                if ((int)res.StatusCode < 200 || (int)res.StatusCode > 299)
                {
                    throw ErrorFromResponse(res);
                }

                return true;
            }
            catch (APIException e) when (e.StatusCode == 404 && e.Message != null && e.Message.IndexOf("collection of type 'Element'", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Only the not-found-in-collection message counts as false, so a missing parent or
                // dimension still surfaces as an error.
                return false;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error checking " + componentElement + " element is a component of " + consolidatedElement + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Reads the element's level as a plain-text number through /$value.
        /// </summary>
        public async Task<int> GetElementLevel(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Level/$value", Method.GET);

                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req, true);

                return Int32.Parse(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting level value of " + element + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Returns the index-th parent, counting from 1, or null when there are fewer parents.
        /// </summary>
        public async Task<Element> GetElementParent(string dimension, string hierarchy, string element, int index)
        {
            try
            {
                // Example: index 2 gives $skip=1 and $top=1, which returns the second parent.
                var strIndex = (index - 1).ToString();

                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Parents?$select=Name&$top=1&$skip=" + strIndex, Method.GET);

                var res = await ExecuteAsync(req, true);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                if (lr.Value.Length == 0)
                {
                    return null;
                }

                return lr.Value[0];
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting parent #" + index.ToString() + " of " + element + " element in dimension " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Counts an element's parents through /$count, returned as plain text.
        /// </summary>
        public async Task<int> GetElementParentsNumber(string dimension, string hierarchy, string element)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(element) + "')/Parents/$count", Method.GET);

                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req, true);

                return Int32.Parse(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting number of parents of " + element + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Returns the weight of the edge from consolidatedElement to componentElement. The edge is
        /// addressed by both names, and a missing edge raises APIException with the server's
        /// status.
        /// </summary>
        public async Task<double> GetElementWeight(string dimension, string hierarchy, string componentElement, string consolidatedElement)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Edges(ParentName='" + MemberHelper.EscapeURLName(consolidatedElement) + "',ComponentName='" + MemberHelper.EscapeURLName(componentElement) + "')?$select=Weight", Method.GET);

                var res = await ExecuteAsync(req, true);

                if ((int)res.StatusCode < 200 || (int)res.StatusCode > 299)
                {
                    throw ErrorFromResponse(res);
                }

                var edge = Newtonsoft.Json.JsonConvert.DeserializeObject<Edge>(res.Content);

                return edge.Weight;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error checking " + componentElement + " element is a component of " + consolidatedElement + " element in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Counts a subset's elements, looking in the private and public collections at once; the
        /// private one wins.
        /// </summary>
        public async Task<int> GetSubsetSize(string dimension, string hierarchy, string subset)
        {
            try
            {
                var res = await ExecuteSubsetRequest(collection =>
                {
                    var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/" + collection + "('" + MemberHelper.EscapeURLName(subset) + "')/Elements/$count", Method.GET);
                    req.AddHeader("Accept", "text/plain");
                    return req;
                }, true);

                return Int32.Parse(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting size of " + subset + " subset in " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Creates a session-scoped subset from an MDX expression and returns it, optionally with
        /// each element's name, unique name, attributes and parent names. The request always goes
        /// direct.
        /// </summary>
        public async Task<SessionSubset> CreateSessionSet(string dimension, string hierarchy, string mdx, bool expandAbove, bool returnElements)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                RestRequest req = null;
                // Expanding elements makes the creating call also return the members, so no second
                // request is needed.
                if (returnElements)
                {
                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/tm1.CreateSessionSubset?$expand=Elements($expand=Parents($select=Name);$select=Name,UniqueName,Attributes)", Method.POST);

                }
                else
                {
                    req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/tm1.CreateSessionSubset", Method.POST);
                }
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                // The subset name is fixed, so each call defines the same session subset again
                // with the new expression; ExpandAbove is passed through unchanged.
                var body = new { Subset = new { Name = "sliceTemporarySubset", Expression = mdx, ExpandAbove = expandAbove } };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req);

                _logger.Debug("CreateSessionSet: response code {0} for {1}:{2} on {3}, message: {4}", res.StatusCode, dimension, hierarchy, Name, res.ErrorMessage);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<SessionSubset>(res.Content);

                watch.Stop();

                _logger.Debug("CreateSessionSet for {0}:{1} on {2} completed in {3}ms", dimension, hierarchy, Name, watch.ElapsedMilliseconds);

                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing GetSessionSet", ex);
            }
        }

        /// <summary>
        /// Creates a document entity below a folder path given with backslashes, under the
        /// Applications root. When fileName is null, the last path segment becomes the document
        /// name and is still used as a folder in the URL.
        /// </summary>
        public async Task<Content> CreateApplication(string path, string fileName)
        {
            var urlBuilder = new StringBuilder();

            try
            {
                // Example: "Finance\Reports" gives
                // Contents('Applications')/Contents('Finance')/Contents('Reports')/Contents, with
                // each segment escaped.
                var folders = path.Split(new string[] { "\\" }, StringSplitOptions.None);
                var root = "Applications";

                urlBuilder.AppendFormat("Contents('{0}')/", root);

                for (var i = 0; i < folders.Length; ++i)
                {
                    urlBuilder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(folders[i]));
                }

                urlBuilder.Append("Contents");

                //If no fileName is provided then use the last item in the collection automatically.
                if (fileName == null)
                {
                    fileName = folders.Last();
                }
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing UploadApplication", ex);
            }

            return await PostApplicationDocument(urlBuilder.ToString(), fileName);
        }

        /// <summary>
        /// Creates a document below a folder taken from a tree node. node.URL is appended after the
        /// Applications root, and isPrivate chooses the private or public child collection.
        /// </summary>
        public async Task<Content> CreateApplication(Content node, string fileName)
        {
            var urlBuilder = new StringBuilder();

            try
            {
                var root = "Applications";

                urlBuilder.AppendFormat("Contents('{0}')", root);
                urlBuilder.Append(node.URL);

                if (node.isPrivate)
                {
                    urlBuilder.Append("/PrivateContents");
                }
                else
                {
                    urlBuilder.Append("/Contents");
                }
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing UploadApplication", ex);
            }

            return await PostApplicationDocument(urlBuilder.ToString(), fileName);
        }

        /// <summary>
        /// Posts a new document entity into a Contents collection. Its requested ID comes from
        /// ApplicationDocumentId, and the returned Content carries the ID the server reports, or
        /// the requested one as fallback. Only the entity is created; its bytes are uploaded later
        /// with a PATCH to Document/Content.
        /// </summary>
        private async Task<Content> PostApplicationDocument(string contentsUrl, string fileName)
        {
            var watch = new Stopwatch();

            try
            {
                watch.Start();

                // The ID depends on the server version held in Configuration.
                var requestedId = ApplicationDocumentId(fileName);

                var req = new RestRequest(contentsUrl, Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var body = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "@odata.type", "#ibm.tm1.api.v1.Document" },
                    { "ID", requestedId },
                    { "Name", fileName }
                });

                req.AddParameter("application/json", body, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                // ExecuteAsync returns an error status only after two 502s; this check turns that
                // case into an exception too.
                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException(Newtonsoft.Json.JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }

                // Built locally rather than deserialised, so only Type, ID and Name are filled in.
                var result = new Content
                {
                    Type = "#ibm.tm1.api.v1.Document",
                    ID = ApplicationDocument.IdFromCreateResponse(res.Content, requestedId),
                    Name = fileName
                };

                watch.Stop();
                _logger.Info("UploadApplication: document {0} created on {1} in {2}ms", result.ID, Name, watch.ElapsedMilliseconds);

                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing UploadApplication", ex);
            }
        }

        /// <summary>
        /// POSTs a new Name to the entity at url and returns the updated Content from the reply.
        /// </summary>
        public async Task<Content> RenameApplication(string url, string newName)
        {
            try
            {
                var req = new RestRequest(url.ToString(), Method.POST);
                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { Name = newName });
                req.AddParameter("application/json", body, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException(Newtonsoft.Json.JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Content>(res.Content);

                return result;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing RenameApplication", ex);
            }
        }

        /// <summary>
        /// Deletes whatever entity the given url addresses, used verbatim relative to the instance.
        /// </summary>
        public async Task DeleteApplication2(string applicationUrl)
        {
            try
            {
                var req = new RestRequest(applicationUrl, Method.DELETE);
                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException(Newtonsoft.Json.JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("DeleteApplication2. Error deleting TM1 application", ex);
            }
        }

        /// <summary>
        /// Deletes a document or folder given as a backslash path. No Applications root is added,
        /// so the path must begin with the root folder. Example: "Applications\Finance\Plan" gives
        /// Contents('Applications')/Contents('Finance')/Contents('Plan').
        /// </summary>
        public async Task DeleteApplication(string applicationPath)
        {
            var urlBuilder = new StringBuilder();
            try
            {
                var folders = applicationPath.Split(new string[] { "\\" }, StringSplitOptions.None);

                for (var i = 0; i < folders.Length; ++i)
                {
                    urlBuilder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(folders[i]));
                }

                // Removes the trailing slash the loop leaves so the URL ends at the entity itself.
                if (urlBuilder.ToString().EndsWith("/"))
                {
                    urlBuilder.Remove(urlBuilder.Length - 1, 1);
                }
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing DeleteApplication", ex);
            }

            try
            {
                var req = new RestRequest(urlBuilder.ToString(), Method.DELETE);
                req.AddHeader("Accept", "text/plain");

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException(Newtonsoft.Json.JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error deleting TM1 application", ex);
            }
        }

        /// <summary>
        /// Uploads new bytes for an existing document. The target comes either from
        /// application.Path (backslash separated, under the Applications root) or from
        /// application.URL. With name null the addressed node is the document itself; otherwise
        /// name is a document inside that folder. Document names are turned into ids with
        /// ApplicationDocumentId before escaping.
        /// </summary>
        public async Task UpdateApplication(Content application, string name, byte[] data)
        {
            var urlBuilder = new StringBuilder();
            try
            {
                // Path form. Example: Path "Finance\Plan" with name null gives
                // Contents('Applications')/Contents('Finance')/Contents(id of
                // "Plan")/Document/Content.
                if (string.IsNullOrEmpty(application.URL))
                {
                    var folders = application.Path.Split(new string[] { "\\" }, StringSplitOptions.None);
                    var root = "Applications";

                    urlBuilder.AppendFormat("Contents('{0}')/", root);

                    for (var i = 0; i < folders.Length; ++i)
                    {
                        // With no name, the last path segment is the document and needs the id
                        // conversion; with a name, every segment is a folder.
                        if (i == folders.Length - 1 && name == null)
                        {
                            urlBuilder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(ApplicationDocumentId(folders[i])));
                        }
                        else
                        {
                            urlBuilder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(folders[i]));
                        }
                    }

                    if (name != null)
                    {
                        urlBuilder.AppendFormat("Contents('{0}')/", MemberHelper.EscapeURLName(ApplicationDocumentId(name)));
                    }
                    else
                    {
                        name = application.Name;
                    }

                    urlBuilder.Append("Document/Content");
                }
                else
                {
                    // URL form: application.URL is appended after the Applications root, as in
                    // CreateApplication(Content, string).
                    var root = "Applications";

                    urlBuilder.AppendFormat("Contents('{0}')", root);
                    urlBuilder.Append(application.URL);

                    // isPrivate chooses whether the named document lives in the folder's private
                    // or public collection.
                    if (name != null)
                    {
                        if (application.isPrivate)
                        {
                            urlBuilder.AppendFormat("/PrivateContents('{0}')/", MemberHelper.EscapeURLName(ApplicationDocumentId(name)));
                        }
                        else
                        {
                            urlBuilder.AppendFormat("/Contents('{0}')/", MemberHelper.EscapeURLName(ApplicationDocumentId(name)));
                        }
                    }
                    else
                    {
                        // With no name the URL already points at the document, so only the
                        // separator before Document/Content is added.
                        urlBuilder.Append("/");
                        name = application.Name;
                    }

                    urlBuilder.Append("Document/Content");
                }

            }
            catch (Exception ex)
            {
                throw new APIException("Error executing PatchApplication", ex);
            }

            await PatchApplicationContent(urlBuilder.ToString(), data);
        }

        /// <summary>
        /// Uploads bytes for a document inside a folder node. document.ID is used as stored and is
        /// not passed through ApplicationDocumentId.
        /// </summary>
        public async Task UpdateApplicationDocument(Content folder, Content document, byte[] data)
        {
            var folderType = folder.isPrivate ? "PrivateContents" : "Contents";
            var url = "Contents('Applications')" + folder.URL + "/" + folderType + "('" +
                      MemberHelper.EscapeURLName(document.ID) + "')/Document/Content";

            await PatchApplicationContent(url, data);
        }

        /// <summary>
        /// Uploads bytes to the document at url, a path relative to the instance.
        /// </summary>
        public async Task UpdateApplication(string url, byte[] data)
        {
            await PatchApplicationContent(url + "/Document/Content", data);
        }

        /// <summary>
        /// PATCHes raw bytes onto a Document/Content URL. ExecuteAsync throws for most failures,
        /// and the status check also covers the two-502 return.
        /// </summary>
        private async Task PatchApplicationContent(string documentContentUrl, byte[] data)
        {
            try
            {
                var req = new RestRequest(documentContentUrl, Method.PATCH);

                // The bytes are sent unchanged as application/octet-stream.
                req.AddParameter("application/octet-stream", data, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException(Newtonsoft.Json.JsonConvert.DeserializeObject<Error>(res.Content).Message);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating TM1 application content", ex);
            }
        }

        /// <summary>
        /// Lists every sandbox visible to the session.
        /// </summary>
        public async Task<Sandbox[]> GetSandboxes()
        {
            try
            {
                var req = new RestRequest("Sandboxes", Method.GET);

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Sandbox>>(res.Content);

                return lr.Value;
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting a list of sandboxes", ex);
            }
        }

        /// <summary>
        /// Creates a sandbox with the given name; IncludeInSandboxDimension is always set to true.
        /// </summary>
        public async Task CreateSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var body = new { Name = name, IncludeInSandboxDimension = true };

                req.AddJsonBody(body);

                var res = await ExecuteAsync(req);

                // Most failures already throw inside ExecuteAsync; this covers the two-502 return
                // with a generic message.
                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error executing CreateSandbox");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing CreateSandbox", ex);
            }
        }

        /// <summary>
        /// Deletes a sandbox by escaped name.
        /// </summary>
        public async Task DeleteSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')", Method.DELETE);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error executing DeleteSandbox");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing DeleteSandbox", ex);
            }
        }

        /// <summary>
        /// Merges the source sandbox's changes into the target sandbox, which is named by a
        /// Sandboxes path in the request body.
        /// </summary>
        public async Task MergeSandbox(string sourceSandbox, string targetSandbox)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(sourceSandbox) + "')/tm1.Merge", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                var body = new SandboxMergeRequest
                {
                    Target = "Sandboxes('" + MemberHelper.EscapeURLName(targetSandbox) + "')"
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);

                req.AddParameter("application/json", json, ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error executing MergeSandbox");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing MergeSandbox", ex);
            }
        }

        /// <summary>
        /// Discards all changes in the sandbox through DiscardChanges, which takes an empty JSON
        /// body.
        /// </summary>
        public async Task ResetSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')/tm1.DiscardChanges", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddParameter("application/json", "{}", ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error executing DiscardSandbox");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing DiscardSandbox", ex);
            }
        }

        /// <summary>
        /// Publishes the sandbox's changes to base data through Publish, which takes an empty JSON
        /// body.
        /// </summary>
        public async Task PublishSandbox(string name)
        {
            try
            {
                var req = new RestRequest("Sandboxes('" + MemberHelper.EscapeURLName(name) + "')/tm1.Publish", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddParameter("application/json", "{}", ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error executing PublishSandbox");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing PublishSandbox", ex);
            }
        }

        /// <summary>
        /// Reads a saved view with its row, column and title subsets (expression, names, alias,
        /// elements, hierarchy and dimension names) and the selected title elements; privateView
        /// chooses the collection.
        /// </summary>
        public async Task<NativeView> GetNativeView(string cube, string view, bool privateView)
        {
            try
            {
                var viewType = "Views";
                if (privateView)
                {
                    viewType = "PrivateViews";
                }

                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/" + viewType + "('" + MemberHelper.EscapeURLName(view) + "')?$expand=tm1.NativeView/Rows/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name, Alias),tm1.NativeView/Columns/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name,Alias), tm1.NativeView/Titles/Subset($expand=Hierarchy($select=Name;$expand=Dimension($select=Name)),Elements($select=Name);$select=Expression,UniqueName,Name,Alias), tm1.NativeView/Titles/Selected($select=Name)", Method.GET);

                var res = await ExecuteAsync(req);

                var nativeView = Newtonsoft.Json.JsonConvert.DeserializeObject<NativeView>(res.Content);

                return nativeView;
            }
            catch(APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting native view", ex);
            }
        }
        
        /// <summary>
        /// Lists the public or private views of a cube.
        /// </summary>
        public async Task<View[]> GetViews(string cube, bool privateViews)
        {
            try
            {
                var viewType = "Views";
                if (privateViews)
                {
                    viewType = "PrivateViews";
                }

                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/" + viewType, Method.GET);

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<View>>(res.Content);

                return lr.Value;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting cube views", ex);
            }
        }

        /// <summary>
        /// Returns the cube's first annotation whose ID ends with the given text, as a string
        /// dictionary. No match throws APIException.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCellAnnotationById(string cube, string id)
        {
            try
            {
                // endswith matches by suffix, so a short id can match several annotations and only
                // the first is returned.
                var req = new RestRequest("Cubes('" + MemberHelper.EscapeURLName(cube) + "')/Annotations?$filter=endswith(ID,'" + id + "')", Method.GET);

                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Dictionary<string, string>>>(res.Content);

                if (result.Value.Length != 0)
                {
                    return result.Value[0];
                }

                throw new APIException("Error getting annotation from cube:" + cube + " by ID: " + id);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting annotation from cube:" + cube + " by ID: " + id, ex);
            }
        }

        /// <summary>
        /// Deletes an annotation by escaped id.
        /// </summary>
        public async Task DeleteCellAnnotation(string id)
        {
            try
            {
                var req = new RestRequest("Annotations('" + MemberHelper.EscapeURLName(id) + "')", Method.DELETE);
                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error deleting annotation:" + id);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error deleting annotation:" + id, ex);
            }
        }

        /// <summary>
        /// Replaces an annotation's text and returns the updated annotation.
        /// </summary>
        public async Task<Annotation> UpdateCellAnnotation(string id, string note)
        {
            try
            {
                var req = new RestRequest("Annotations('" + MemberHelper.EscapeURLName(id) + "')", Method.PATCH);
                req.AddJsonBody(new { commentValue = note });

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error updating annotation:" + id);
                }

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Annotation>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error updating annotation:" + id, ex);
            }
        }

        /// <summary>
        /// Creates an annotation on one cell. The body links it to the cube, lists each tuple
        /// member as a dimensional context path, and records a comma-joined location. When the
        /// server answers 404, the cube's annotation context is created and the same request is
        /// sent once more.
        /// </summary>
        public async Task<Annotation> CreateCellAnnotation(IDB dbFormula, string note)
        {
            try
            {
                var body = new TM1CellAnnotationCreateRequest();

                body.ApplicationContext.Add("ApplicationContextFacets('}Cubes') / Values('" + dbFormula.Cube + "')");

                body.CommentValue = note;

                body.ObjectName = dbFormula.Cube;

                // Example: members Jan and Actual give CommentLocation "Jan,Actual" once the
                // trailing comma is trimmed below.
                body.CommentLocation = "";

                foreach (var member in dbFormula.Tuple)
                {
                    body.DimensionalContext.Add("Dimensions('" + MemberHelper.EscapeURLName(member.Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(member.Hierarchy) + "')/Members('" + MemberHelper.EscapeURLName(member.Element) + "')");
                    body.CommentLocation += member.Element + ",";
                }

                if (body.CommentLocation.EndsWith(","))
                {
                    body.CommentLocation = body.CommentLocation.Remove(body.CommentLocation.Length - 1, 1);
                }

                var req = new RestRequest("Annotations", Method.POST);
                try
                {
                    var bodyJson = Newtonsoft.Json.JsonConvert.SerializeObject(body);
                    req.AddParameter("application/json", bodyJson, ParameterType.RequestBody);
                    // Goes direct, so a 404 normally arrives as an APIException in the catch below
                    // rather than as a returned status.
                    var res = await ExecuteAsync(req);

                    if (res.StatusCode >= HttpStatusCode.BadRequest && res.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new APIException("Error creating annotation");
                    }

                    // if response is NotFound, it means that annotation Cube is missing
                    if(res.StatusCode == HttpStatusCode.NotFound)
                    {
                        await CreateAnnotationCube(dbFormula.Cube);
                        res = await ExecuteAsync(req);

                        if (res.StatusCode >= HttpStatusCode.BadRequest)
                        {
                            throw new APIException("Error creating annotation");
                        }   
                    }

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<Annotation>(res.Content);
                }
                catch (APIException apiEx)
                {
                    // A 404 is read as the annotation context for this cube being absent. It is
                    // created, the request is sent once more, and a second failure is not retried.
                    if (apiEx.StatusCode == 404)
                    {
                        await CreateAnnotationCube(dbFormula.Cube);
                        var res = await ExecuteAsync(req);

                        if (res.StatusCode >= HttpStatusCode.BadRequest)
                        {
                            throw new APIException("Error creating annotation");
                        }

                        return Newtonsoft.Json.JsonConvert.DeserializeObject<Annotation>(res.Content);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    throw new APIException("Error creating annotation", ex);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error creating annotation", ex);
            }
        }

        /// <summary>
        /// Registers the cube as a value of the cubes application-context facet, which annotations
        /// on that cube refer to.
        /// </summary>
        public async Task CreateAnnotationCube(string cube)
        {
            try
            {
                var req = new RestRequest("ApplicationContextFacets('}Cubes')/Values", Method.POST);

                req.AddJsonBody(new { Value = cube });

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Error creating annotation cube:" + cube);
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error creating annotation cube:" + cube, ex);
            }
        }

        /*
         * Uses the $batch to return the names of elements
         */
        public async Task<BatchResponses<T>> GetElementsPrincipalNames<T>(List<IMember> members)
        {
            // Resolves each member's element name in one $batch of GETs that select only Name. The
            // entry id is the list index, so responses map back by id, and T is the type each
            // response body is read as.
            try
            {
                List<BatchRequest<string>> requests = new List<BatchRequest<string>>();

                for (var i = 0; i < members.Count; i++)
                {
                    var batchRequest = new BatchRequest<string>();

                    batchRequest.method = "GET";

                    // Same version split as the other batch builders: 12.2 or later takes a
                    // relative URL, older servers take the /api/v1/ prefix.
                    if (VersionComparison("12.2") >= 0)
                    {
                        batchRequest.url = "Dimensions('" + MemberHelper.EscapeURLName(members[i].Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(members[i].Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(members[i].Element) + "')?$select=Name";
                    }
                    else
                    {
                        batchRequest.url = "/api/v1/Dimensions('" + MemberHelper.EscapeURLName(members[i].Dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(members[i].Hierarchy) + "')/Elements('" + MemberHelper.EscapeURLName(members[i].Element) + "')?$select=Name";
                    }

                    batchRequest.id = i.ToString();

                    requests.Add(batchRequest);
                }

                return await Batch<string, T>(requests);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting principal names", ex);
            }
        }
        /// <summary>
        /// Returns the annotations attached to one cell. It resolves the cell's element names in
        /// one batch, then filters the cube's annotations to those whose dimensional context
        /// contains every name. An empty result throws APIException.
        /// </summary>
        public async Task<Annotation[]> GetCellAnnotations(IDB dbFormula)
        {
            try
            {
                // The names come from the server, and the filter below uses them instead of the
                // names the caller passed.
                var namesBatch = await GetElementsPrincipalNames<Element>(dbFormula.Tuple.ToList());

                var urlBuilder = new StringBuilder();
                urlBuilder.AppendFormat("Cubes('{0}')/Annotations?$filter=", MemberHelper.EscapeURLName(dbFormula.Cube));
                // A missing element leaves a response without a body, which fails here and is
                // wrapped below.
                foreach (var nameResponse in namesBatch.responses)
                {
                    var el = nameResponse.body.Name;
                    urlBuilder.AppendFormat("DimensionalContext/any(d:d/Name eq '{0}' ) and ", MemberHelper.EscapeURLName(el));
                }

                // Drops the trailing " and ". Example: names Jan and Actual give
                // "DimensionalContext/any(d:d/Name eq 'Jan' ) and DimensionalContext/any(d:d/Name
                // eq 'Actual' )".
                if(urlBuilder.ToString().EndsWith(" and "))
                {
                    urlBuilder.Remove(urlBuilder.Length - 5, 5);
                }

                var req = new RestRequest(urlBuilder.ToString(), Method.GET);

                var res = await ExecuteAsync(req);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Annotation>>(res.Content);

                if (result.Value.Length != 0)
                {
                    return result.Value;
                }

                throw new APIException("Error getting annotations");
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting annotation", ex);
            }
        }

        /// <summary>
        /// Returns the hierarchy's default member.
        /// </summary>
        public async Task<Member> GetDefaultHierarchyMember(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/DefaultMember", Method.GET);

                var res = await ExecuteAsync(req);

                var member = Newtonsoft.Json.JsonConvert.DeserializeObject<Member>(res.Content);

                return member;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting default member of " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Closes the server session. Stored cookies and the bearer token stay on this object.
        /// </summary>
        public async Task CloseSession()
        {
            try
            {
                var req = new RestRequest("ActiveSession/tm1.Close", Method.POST);

                req.AddHeader("Accept-Encoding", "gzip,deflate");

                req.AddParameter("application/json", "{}", ParameterType.RequestBody);

                var res = await ExecuteAsync(req);

                if (res.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new APIException("Unable to close TM1 session");
                }
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Unable to close TM1 session", ex);
            }
        }

        /// <summary>
        /// Lists the hierarchy's element attribute definitions; GetHierarchyAttributeType caches
        /// this list.
        /// </summary>
        public async Task<List<ElementAttribute>> GetHierarchyAttributes(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/ElementAttributes", Method.GET);

                var res = await ExecuteAsync(req);

                var elementAttributes = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<ElementAttribute>>(res.Content);

                return elementAttributes.Value.ToList();
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error getting element attribute types", ex);
            }
        }

        /// <summary>
        /// Logs in with an Authorization value. It sends one GET for Configuration with that header
        /// and any stored cookies, outside ExecuteAsync, so there is no retry and no ResponseCheck.
        /// A status below 400 stores the response cookies and runs Login(). Otherwise it throws
        /// RestSharp's transport exception if there is one, or an APIException with the status.
        /// </summary>
        public async Task<bool> Login(string authString)
        {
            try
            {
                _logger.Debug("Login: creating login request for {0}", Name);

                RestRequest req = new RestRequest("Configuration", Method.GET);
                // The header applies to this request only; later calls authenticate with the
                // cookies stored below or with the bearer token.
                req.AddHeader("Authorization", authString);

                _logger.Trace("Login: setting cookies for {0}", Name);
                AddCookies(req);

                _logger.Debug("Login: sending request for {0}. {1}", Name, DescribeAuthState());

                var restResponse = RClient.Execute(req);
                _logger.Debug("Login: received status {0} for {1}", restResponse.StatusCode, Name);

                // Any status below 400 counts as success, and the cookies it sets become the
                // session for all later requests.
                if (restResponse.StatusCode < HttpStatusCode.BadRequest)
                {
                    _logger.Trace("Login: reading cookies from the response for {0}", Name);

                    var cookies = new List<Cookie>();
                    foreach (var restCookie in restResponse.Cookies)
                    {
                        var cookie = new Cookie(restCookie.Name, restCookie.Value);
                        cookies.Add(cookie);
                    }

                    _logger.Trace("Login: storing {0} cookie(s) on {1}", cookies.Count, Name);
                    SetCookies(cookies);

                    // The cookie session is in place, so Login() can load configuration and cubes
                    // through the normal direct path.
                    await Login();

                    return true;
                }
                else
                {
                    _logger.Error("Login: logging in to {0} failed with status {1}. {2}", Name, restResponse.StatusCode, DescribeAuthState());

                    // A non-API exception thrown here is caught below and wrapped as "Error
                    // logging in".
                    if (restResponse.ErrorException != null)
                    {
                        throw restResponse.ErrorException;
                    }
                    else
                    {
                        throw new APIException(string.Format("Login failed for {0} with status {1}", Name, restResponse.StatusCode));
                    }
                }
            }
            catch (APIException ex)
            {
                _logger.Debug(ex, "Login: logging in to {0} failed", Name);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Login: logging in to {0} failed", Name);
                throw new APIException("Error logging in", ex);
            }
        }

        /// <summary>
        /// True when the text holds '?' followed by some characters, an '=', and at least one more
        /// character. Example: "Elements?$top=1&amp;$select=Name" is true, "Elements?" is false,
        /// and "Elements" is false.
        /// </summary>
        public static bool HasQueryParameters(string url)
        {
            return Regex.IsMatch(url, @"\?.+=.+");
        }

        /// <summary>
        /// Joins a request's resource and its query parameters into one URL for a batch entry,
        /// using '&amp;' when the resource already carries a query.
        /// </summary>
        public static string BuildBatchRequestUrl(RestRequest request)
        {
            var url = request.Resource; 
      
            // Values are inserted as they stand, without URL encoding. Example: $filter "Index eq
            // 5" gives "$filter=Index eq 5".
            var queryParameters = request.Parameters.Where(p => p.Type == ParameterType.QueryString || p.Type == ParameterType.QueryStringWithoutEncode).Select(p => string.Format("{0}={1}", p.Name, p.Value)); 

            if (queryParameters.Any()) 
            {
                var queryDivider = "?";
                // Example: resource "Elements?$top=1" plus $select=Name gives
                // "Elements?$top=1&$select=Name".
                if (HasQueryParameters(request.Resource)) 
                { 
                    queryDivider = "&";
                }
                    
                url = url + queryDivider + string.Join("&", queryParameters); 
            } 

            return url;
        }

        /// <summary>
        /// Sends MDX to the parser endpoint at BaseUrl, not BaseUrl/Name/, on a new client. Only
        /// the stored cookies are attached: no bearer token, no session-context header and no
        /// default headers. The caller blocks until the reply arrives, and a failure throws
        /// APIException with RestSharp's error message.
        /// </summary>
        public MDXParserResponse ParseMDX(string mdx)
        {
            var watch = new Stopwatch();
            watch.Start();
            // A new client per call keeps the instance base path and its default headers off this
            // request.
            var newClient = new RestClient(BaseUrl);

            watch.Stop();
            _logger.Debug("ParseMDX: created client for {0} in {1}ms", Name, watch.ElapsedMilliseconds);

            watch.Restart();
            var req = new RestRequest("_api/mdx", Method.POST);

            var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { mdx = mdx });

            req.AddParameter("application/json", body, ParameterType.RequestBody);

            AddCookies(req);

            var responseTask = newClient.ExecuteAsync(req);
            // Blocks the calling thread until the request finishes.
            responseTask.Wait();

            watch.Stop();
            _logger.Debug("ParseMDX: request for {0} completed in {1}ms", Name, watch.ElapsedMilliseconds);

            var res = responseTask.Result;
            // IsSuccessful is false for transport errors and for non-2xx statuses alike.
            if (res.IsSuccessful == false) 
            {
                throw new APIException(res.ErrorMessage);
            }

            watch.Restart();
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<MDXParserResponse>(res.Content);

            _logger.Debug("ParseMDX: response deserialized in {0}ms", watch.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Sends a prompt to the assistant endpoint at BaseUrl on a new client with no timeout. It
        /// uses the given token as Authorization plus the stored cookies, blocks until the reply
        /// arrives, and returns the raw response text.
        /// </summary>
        public string ArcAssistantRequest(string token, string message, int maxTokens, float temperature)
        {
            var watch = new Stopwatch();
            watch.Start();
            var newClient = new RestClient(BaseUrl);
            newClient.Timeout = -1; // do not expire connection

            var req = new RestRequest("_api/ai", Method.POST);

            // The body holds the source tag, temperature, max_tokens and the prompt nested under
            // messages.userprompt.
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { source = "EXCEL", temperature = temperature, max_tokens = maxTokens, messages = new { userprompt = message } });

            req.AddParameter("application/json", body, ParameterType.RequestBody);

            req.AddHeader("Authorization", token);

            AddCookies(req);

            var responseTask = newClient.ExecuteAsync(req);
            responseTask.Wait();

            var res = responseTask.Result;

            if (res.IsSuccessful == false)
            {
                throw new APIException(res.ErrorMessage);
            }

            var result = res.Content;

            watch.Stop();
            _logger.Debug("ArcAssistantRequest: request for {0} completed in {1}ms", Name, watch.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Returns a subset's name, unique name and alias, trying the private and public
        /// collections at once with the private one winning. It is never queued, because batch is
        /// false.
        /// </summary>
        public async Task<Subset> GetSubset(string dimension, string hierarchy, string subset)
        {
            try
            {
                var res = await ExecuteSubsetRequest(collection =>
                {
                    var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/" + collection + "('" + MemberHelper.EscapeURLName(subset) + "')?$select=Name,UniqueName,Alias", Method.GET);
                    req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");
                    return req;
                }, false);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Subset>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing GetSubset. Dimension: " + dimension + ". Hierarchy: " + hierarchy + ". Subset: " + subset, ex);
            }
        }
        
        /// <summary>
        /// Lists the names of the hierarchy's public subsets.
        /// </summary>
        public Task<List<Subset>> GetSubsets(string dimension, string hierarchy)
        {
            return GetSubsetCollection(dimension, hierarchy, "Subsets");
        }

        public Task<List<Subset>> GetPrivateSubsets(string dimension, string hierarchy)
        {
            return GetSubsetCollection(dimension, hierarchy, "PrivateSubsets");
        }

        /// <summary>
        /// Shared listing for the Subsets and PrivateSubsets collections, selecting only Name;
        /// collection is used both in the URL and in the error message.
        /// </summary>
        private async Task<List<Subset>> GetSubsetCollection(string dimension, string hierarchy, string collection)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/" + collection + "?$select=Name", Method.GET);

                req.AddHeader("Accept", "application/json;charset=utf-8;odata.metadata=none");

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Subset>>(res.Content);

                return lr.Value.ToList();
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("Error executing Get" + collection + ". Dimension: " + dimension + ". Hierarchy: " + hierarchy + "." , ex);
            }
        }

        /// <summary>
        /// Fetches every element's name and attributes in one unpaged request.
        /// </summary>
        public async Task<Element[]> GetHierarchyElements(string dimension, string hierarchy)
        {
            try
            {
                var req = new RestRequest("Dimensions('" + MemberHelper.EscapeURLName(dimension) + "')/Hierarchies('" + MemberHelper.EscapeURLName(hierarchy) + "')/Elements?$select=Name,Attributes", Method.GET);

                var res = await ExecuteAsync(req);

                var lr = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResult<Element>>(res.Content);

                return lr.Value;
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("GetHierarchyElements. Error getting elements of " + dimension + ":" + hierarchy, ex);
            }
        }

        /// <summary>
        /// Reads the axes of a cellset that still exists on the server, such as one kept with
        /// ExecuteMDX(mdx, true). Members come with attributes and localized attributes, and
        /// hierarchies with unique names, Type eq 2 attribute names and optionally subset names.
        /// </summary>
        public async Task<Cellset> GetAxesFromCellset(string cellsetId, bool includeSubsets) 
        {
            try
            {
                RestRequest req;

                // includeSubsets adds the public and private subset names of every axis hierarchy
                // to the same request.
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

                return Newtonsoft.Json.JsonConvert.DeserializeObject<Cellset>(res.Content);
            }
            catch (APIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new APIException("GetAxesFromCellset. Error getting axes of " + cellsetId + " cellset", ex);
            }
        }


        /// <summary>
        /// Evaluates many MDX sets in one $batch, one POST entry per expression. Ids run from 0 in
        /// enumeration order, so response id "2" belongs to the third expression. Each response
        /// body is read as an Axis.
        /// </summary>
        public async Task<BatchResponses<Axis>> ExecuteMDXSetExpressionsBatch(IEnumerable<string> setExpressions, bool includeSubsets)
        {
            // The optional fragment is appended inside the Hierarchies $expand, so subset names
            // come back per hierarchy.
            var subsetExpand = includeSubsets ? ",Subsets($select=Name),PrivateSubsets($select=Name)" : "";
            var expand = "$expand=Tuples($expand=Members($select=Name,Attributes;$expand=LocalizedAttributes)),Hierarchies($select=Name,UniqueName;$expand=ElementAttributes($select=Name;$filter=Type eq 2)" + subsetExpand + ")";

            string url;
            // Same version split as the other batch builders.
            if (VersionComparison("12.2") >= 0)
            {
                url = "ExecuteMDXSetExpression?" + expand;
            }
            else 
            {
                url = "/api/v1/ExecuteMDXSetExpression?" + expand;
            }

            var batch = new List<BatchRequest<string>>();

            int i = 0;

            foreach (var expr in setExpressions)
            {
                var request = new BatchRequest<string>();
                request.method = "POST";
                request.id = $"{i}";
                request.url = url;
                // The expression is serialised, so quotes and backslashes in it are escaped.
                request.body = Newtonsoft.Json.JsonConvert.SerializeObject(new { MDX = expr });
                batch.Add(request);

                i++;
            }

            return await Batch<string, Axis>(batch);
        }

        /// <summary>
        /// Get the current sandbox in use or Base if it is not defined.
        /// </summary>
        /// <returns>Current sandbox value</returns>
        public string GetCurrentSandbox()
        {
            // Null and empty both map to "[Base]", the value the request builders treat as no
            // sandbox.
            if (string.IsNullOrEmpty(Sandbox)) 
            {
                return "[Base]";
            }

            return Sandbox;
        }
    }
}
