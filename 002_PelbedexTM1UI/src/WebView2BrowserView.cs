/*
 * Wraps a WebView2 control behind the IBrowserView interface. The constructor builds the control
 * and queues InitializeAsync on the UI dispatcher. That method fetches the shared environment,
 * subscribes to the core's events, then registers any bridge and navigates to any URL that arrived
 * before the core was ready. Calls from other threads are marshalled to the control's dispatcher,
 * and synchronous calls made on the UI thread pump a nested dispatcher frame for at most ten
 * seconds instead of blocking. NavigationStarting adds or removes the window.external host object
 * by comparing the target host with the Arc URL, and NavigationCompleted drives the load events
 * and page-load waiters. A browser-process failure disposes and rebuilds the control, which reruns
 * initialization against the last URL.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Pelbedex.TM1.Helpers;

namespace Pelbedex.TM1.UI {
    /// <summary>
    /// IBrowserView over a Microsoft Edge WebView2 control hosted in a Border.
    /// </summary>
    internal class WebView2BrowserView : IBrowserView {
        /// <summary>
        /// Runs the ResponseReceived handlers one at a time, in the order the responses arrived.
        /// </summary>
        private static readonly TaskFactory ResponseDispatcher = new TaskFactory(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);

        /// <summary>
        /// Target path and callback for a download started by Download, held in _pendingDownloads
        /// until DownloadStarting claims it or the scripted start fails; Completed may be null and
        /// gets true only when the operation ends in the Completed state.
        /// </summary>
        private class PendingDownload {
            public string FilePath;
            public Action<bool> Completed;
        }

        /// <summary>
        /// Bound on every synchronous script/cookie call.
        /// </summary>
        private const int SyncCallTimeoutMs = 10000;

        private static int _viewCount;
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// DevTools resource types, compared ignoring case, whose requests and responses the trace
        /// always logs; requests of other types are logged only as redirects, and their responses
        /// only for authentication challenges or 3xx statuses.
        /// </summary>
        private static readonly HashSet<string> TracedResourceTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Document", "XHR", "Fetch" };

        /// <summary>
        /// Guards _nextPageLoad, which WaitForNextPageLoad may set from a worker thread while
        /// SignalPageLoad takes it on the UI thread.
        /// </summary>
        private readonly object _loadLock = new object();
        /// <summary>
        /// Completed once, with true, by the first successful navigation and never reset, so
        /// WaitForPageLoad returns at once on every later call; RunContinuationsAsynchronously
        /// keeps waiters' continuations off the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _firstPageLoad = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Keyed by CanonicalUrl of the requested URL and touched only on the UI thread; a second
        /// Download of the same key before the first starts replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, PendingDownload> _pendingDownloads = new Dictionary<string, PendingDownload>();
        /// <summary>
        /// _viewCount is shared by all views and bumped with Interlocked, so ids stay distinct
        /// across threads: the first view gets 1, the second 2.
        /// </summary>
        private readonly int _viewId = Interlocked.Increment(ref _viewCount);
        /// <summary>
        /// Maps a DevTools request id to the "type url" text of its request so later response and
        /// failure lines can name it; every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, string> _tracedRequests = new Dictionary<string, string>();
        private Microsoft.Web.WebView2.Wpf.WebView2 _control;
        private readonly Border _host;
        private readonly string _appDataPath;
        private readonly bool _allowPermissionRequests;
        private readonly bool _networkTraceEnabled;
        private readonly Func<string> _arcUrlProvider;
        /// <summary>
        /// URL asked for before the core existed; InitializeAsync navigates to it and clears it,
        /// and RecreateControl refills it from _lastUrl.
        /// </summary>
        private string _pendingUrl;
        /// <summary>
        /// Last URL passed to LoadUrl, used by Reload after an error page and by recovery after a
        /// process failure.
        /// </summary>
        private string _lastUrl;
        private object _bridge;
        /// <summary>
        /// Whether "external" is currently added to the core as a host object; NavigationStarting
        /// switches it per target origin.
        /// </summary>
        private bool _bridgeRegistered;
        private bool _disposed;
        /// <summary>
        /// True while HTML supplied by a LoadFailed subscriber is displayed, so Reload navigates to
        /// _lastUrl instead of reloading that HTML.
        /// </summary>
        private bool _showingErrorPage;
        /// <summary>
        /// Set just before NavigateToString of that HTML so its own completion is swallowed instead
        /// of raising LoadCompleted.
        /// </summary>
        private bool _suppressLoadCompletedForErrorPage;
        /// <summary>
        /// One-shot waiter for the next navigation, armed by WaitForNextPageLoad and taken and
        /// cleared by SignalPageLoad.
        /// </summary>
        private TaskCompletionSource<bool> _nextPageLoad;

        /// <summary>
        /// The control exists when the constructor returns but its core only after InitializeAsync
        /// finishes, so calls made right after construction find Core null and are queued or
        /// dropped as each method allows.
        /// </summary>
        internal WebView2BrowserView(Border host, string appDataPath, bool allowPermissionRequests, bool networkTrace, Func<string> arcUrlProvider) {
            _host = host;
            _appDataPath = appDataPath;
            _allowPermissionRequests = allowPermissionRequests;
            _networkTraceEnabled = networkTrace;
            _arcUrlProvider = arcUrlProvider;
            CreateControl();
        }

        /// <summary>
        /// Subscribes the WPF-level events, puts the control into the host border and queues
        /// InitializeAsync rather than awaiting it, so both the constructor and RecreateControl
        /// return before the core exists.
        /// </summary>
        private void CreateControl() {
            _control = new Microsoft.Web.WebView2.Wpf.WebView2();
            _control.ZoomFactorChanged += Control_ZoomFactorChanged;
            _control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
            _control.IsVisibleChanged += Control_IsVisibleChanged;
            _host.Child = _control;
            _control.Dispatcher.InvokeAsync(InitializeAsync);
        }

        /// <summary>
        /// Null after DisposeWebView and before initialization produces a core; public methods
        /// check it before touching the browser.
        /// </summary>
        private CoreWebView2 Core { get { return _disposed ? null : _control.CoreWebView2; } }

        /// <summary>
        /// Only logs the failure; nothing else reacts to it here.
        /// </summary>
        private void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e) {
            if (!e.IsSuccess) {
                _logger.Error(e.InitializationException, "WebView2 initialization failed");
            }
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Nothing happens when the control is hidden or disposed; the queued second update
            // runs at Loaded priority, after layout, and checks again because the view may be
            // hidden or disposed by then.
            if (!((bool)e.NewValue) || _disposed) {
                return;
            }
            // Update the window position now and again once layout has settled.
            WebView2 control = (WebView2)sender;
            control.UpdateWindowPos();
            control.Dispatcher.BeginInvoke((Action)delegate {
                if (!_disposed && control.IsVisible) {
                    control.UpdateWindowPos();
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Each await is followed by a _disposed check because DisposeWebView can run on this
        /// thread while the await is pending; without it, handlers would be attached to a disposed
        /// control. Events are wired before the bridge and the queued navigation, so the first
        /// navigation already passes through NavigationStarting and NavigationCompleted.
        /// </summary>
        private async Task InitializeAsync() {
            try {
                _logger.Debug("WebView2 init: view {0} in {1} requesting shared environment", _viewId, Window.GetWindow(_host)?.GetType().Name ?? "no window");
                CoreWebView2Environment environment = await WebView2Engine.GetEnvironmentAsync(_appDataPath);
                if (_disposed) {
                    return;
                }
                _logger.Debug("WebView2 init: view {0} environment ready (runtime {1}), initializing control", _viewId, environment.BrowserVersionString);
                await _control.EnsureCoreWebView2Async(environment);
                if (_disposed) {
                    return;
                }
                CoreWebView2 core = _control.CoreWebView2;
                _logger.Debug("WebView2 init: view {0} control ready", _viewId);
                await WebView2Engine.ClearPendingCacheAsync(core);
                if (_disposed) {
                    return;
                }
                // Built-in menus are off; Core_ContextMenuRequested opens the control's WPF
                // ContextMenu instead when one is set.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.ServerCertificateErrorDetected += Core_ServerCertificateErrorDetected;
                core.ClientCertificateRequested += Core_ClientCertificateRequested;
                core.BasicAuthenticationRequested += Core_BasicAuthenticationRequested;
                // Without this subscription every permission request gets WebView2's default
                // handling.
                if (_allowPermissionRequests) {
                    core.PermissionRequested += Core_PermissionRequested;
                }
                core.NewWindowRequested += Core_NewWindowRequested;
                core.DownloadStarting += Core_DownloadStarting;
                core.NavigationStarting += Core_NavigationStarting;
                core.NavigationCompleted += Core_NavigationCompleted;
                core.WindowCloseRequested += Core_WindowCloseRequested;
                core.ContextMenuRequested += Core_ContextMenuRequested;
                core.WebResourceResponseReceived += Core_WebResourceResponseReceived;
                core.ProcessFailed += Core_ProcessFailed;
                // Tracing starts before the queued navigation, so the first page's requests are
                // traced too.
                if (_networkTraceEnabled) {
                    await EnableNetworkTraceAsync(core);
                    if (_disposed) {
                        return;
                    }
                }
                // LoadUrl or AttachBridge may have arrived during the (async) initialization.
                if (_bridge != null) {
                    // The bridge is added before the first navigation; NavigationStarting removes
                    // it again if the queued URL is not on the Arc host.
                    await RegisterBridgeAsync(core, _bridge);
                }
                if (_pendingUrl != null) {
                    // Taken and cleared so the URL is navigated once; RecreateControl refills it
                    // from _lastUrl for the next initialization.
                    string url = _pendingUrl;
                    _pendingUrl = null;
                    _logger.Debug("WebView2 init: view {0} navigating to queued url {1}", _viewId, url);
                    core.Navigate(url);
                }
            } catch (Exception ex) {
                _logger.Error(ex, "Could not initialize WebView2 browser view");
                // Any failure in the sequence replaces the control in the border with a text
                // message.
                ShowInitialisationFailure(ex);
            }
        }

        /// <summary>
        /// Swaps the browser for a wrapped TextBlock holding the exception message; a failure here
        /// is only logged because it already runs inside the initialization catch.
        /// </summary>
        private void ShowInitialisationFailure(Exception ex) {
            try {
                _host.Child = new TextBlock {
                    Text = "The embedded browser (Microsoft Edge WebView2) could not be started." + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "See the log for details. Options > Reload Browsers retries; if that fails, repair the WebView2 Runtime (https://developer.microsoft.com/microsoft-edge/webview2/).",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(20)
                };
            } catch (Exception inner) {
                _logger.Warn(inner, "Could not show the browser initialization failure message");
            }
        }
        public FrameworkElement HostElement { get { return _control; } }
        public Dispatcher Dispatcher { get { return _control.Dispatcher; } }
        /// <summary>
        /// Empty string, not null, until a navigation sets Source.
        /// </summary>
        public string Url { get { return _control.Source == null ? "" : _control.Source.ToString(); } }
        public double ZoomFactor {
            get { return _control.ZoomFactor; }
            set { _control.ZoomFactor = value; }
        }

        public event EventHandler<BrowserNewWindowEventArgs> NewWindowRequested;
        public event EventHandler<BrowserDownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<BrowserDownloadCompletedEventArgs> DownloadCompleted;
        public event EventHandler<BrowserResponseReceivedEventArgs> ResponseReceived;
        public event EventHandler<BrowserLoadCompletedEventArgs> LoadCompleted;
        public event EventHandler<BrowserLoadFailedEventArgs> LoadFailed;
        public event EventHandler ZoomFactorChanged;
        public event EventHandler CloseRequested;
        /// <summary>
        /// Marshals to the UI thread and returns without waiting. The URL is recorded first so
        /// Reload and crash recovery use it even when the core is not ready; then only the latest
        /// such URL is kept in _pendingUrl for InitializeAsync.
        /// </summary>
        public void LoadUrl(string url) {
            if (!_control.Dispatcher.CheckAccess()) {
                _control.Dispatcher.InvokeAsync(() => LoadUrl(url));
                return;
            }
            _lastUrl = url;
            _showingErrorPage = false;
            if (Core == null) {
                _pendingUrl = url;
                return;
            }
            Core.Navigate(url);
        }
        /// <summary>
        /// After a failed load the displayed document is the LoadFailed HTML, so a retry navigates
        /// to _lastUrl instead of reloading the current document; calls before initialization are
        /// dropped.
        /// </summary>
        public void Reload() {
            if (!_control.Dispatcher.CheckAccess()) {
                _control.Dispatcher.InvokeAsync(() => Reload());
                return;
            }
            if (Core == null) {
                return;
            }
            if (_showingErrorPage && _lastUrl != null) {
                _showingErrorPage = false;
                Core.Navigate(_lastUrl);
            } else {
                Core.Reload();
            }
        }

        /// <summary>
        /// Waits for the first successful navigation ever: true at once if it has already happened,
        /// false on timeout; a failed navigation does not complete it.
        /// </summary>
        public bool WaitForPageLoad(int timeoutMs) {
            return WaitForLoad(_firstPageLoad.Task, timeoutMs, "First page load");
        }
        /// <summary>
        /// Arms a fresh waiter, so it must be called before the navigation it waits for completes;
        /// a completion before the call is not seen. A second call replaces the armed waiter, so
        /// only the latest caller is signalled. Returns the navigation's success, or false on
        /// timeout.
        /// </summary>
        public bool WaitForNextPageLoad(int timeoutMs) {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_loadLock) {
                _nextPageLoad = completion;
            }
            return WaitForLoad(completion.Task, timeoutMs, "Next page load");
        }

        /// <summary>
        /// Off the UI thread the caller just blocks; the result is true only when the task finished
        /// within the bound and with true, so a fast but failed navigation still gives false.
        /// </summary>
        private bool WaitForLoad(Task<bool> task, int timeoutMs, string description) {
            if (_control.Dispatcher.CheckAccess()) {
                // The load callbacks complete on this same thread, so the caller must pump
                // the queue while waiting instead of blocking it.
                return PumpUntilComplete(task, description, timeoutMs);
            }
            return task.Wait(timeoutMs) && task.Result;
        }

        /// <summary>
        /// Success completes the first-load task, later calls being no-ops through TrySetResult; an
        /// armed next-page waiter is detached under the lock and completed outside it with this
        /// navigation's result, so each waiter sees exactly one navigation.
        /// </summary>
        private void SignalPageLoad(bool success) {
            if (success) {
                _firstPageLoad.TrySetResult(true);
            }
            TaskCompletionSource<bool> completion;
            lock (_loadLock) {
                completion = _nextPageLoad;
                _nextPageLoad = null;
            }
            if (completion != null) {
                completion.TrySetResult(success);
            }
        }
        /// <summary>
        /// Returns null on timeout, before initialization, when the script yields null or
        /// undefined, and on any exception, so callers cannot tell these apart. Off the UI thread,
        /// InvokeAsync starts the script and Unwrap exposes the inner task from ExecuteScriptAsync.
        /// </summary>
        public object EvalScript(string script) {
            try {
                if (_control.Dispatcher.CheckAccess()) {
                    // Pump the queue while waiting so the script's completion can run on
                    // this thread instead of deadlocking.
                    return PumpUntilComplete(EvalScriptCoreAsync(script), "EvalScript: " + script, SyncCallTimeoutMs);
                }
                Task<object> task = _control.Dispatcher.InvokeAsync(() => EvalScriptCoreAsync(script)).Task.Unwrap();
                if (!task.Wait(SyncCallTimeoutMs)) {
                    _logger.Warn("EvalScript timed out after {0}ms: {1}", SyncCallTimeoutMs, script);
                    return null; // a page stuck in a modal dialog cannot stall the caller
                }
                return task.Result;
            } catch (Exception ex) {
                _logger.Error(ex, "EvalScript failed: {0}", script);
                return null;
            }
        }

        /// <summary>
        /// Runs on the UI thread; ExecuteScriptAsync hands back the result serialized as JSON,
        /// which DecodeScriptResult turns into a CLR value.
        /// </summary>
        private async Task<object> EvalScriptCoreAsync(string script) {
            if (Core == null) {
                _logger.Debug("EvalScript before WebView2 is ready; dropped: {0}", script);
                return null;
            }
            return DecodeScriptResult(await Core.ExecuteScriptAsync(script));
        }

        /// <summary>
        /// Push a DispatcherFrame until the task completes or the bound elapses, so a
        /// call issued on the UI thread yields to the queue instead of blocking it.
        /// </summary>
        private T PumpUntilComplete<T>(Task<T> task, string description, int timeoutMs) {
            // A finished task skips the nested frame. Otherwise the continuation, run on the
            // thread pool, ends the frame when the task or the delay finishes first; until then
            // PushFrame keeps processing dispatcher work, so other handlers can run re-entrantly
            // during the wait.
            if (!task.IsCompleted) {
                DispatcherFrame frame = new DispatcherFrame();
                Task timeout = Task.Delay(timeoutMs);
                Task.WhenAny(task, timeout).ContinueWith(t => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            // On timeout the task keeps running; default(T) is null for script and cookie reads
            // and false for the page-load waits.
            if (!task.IsCompleted) {
                _logger.Warn("{0} timed out after {1}ms on the dispatcher thread", description, timeoutMs);
                return default(T); // a page stuck in a modal dialog cannot stall the caller
            }
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // callers' catch blocks see it directly.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Examples: "42" gives 42 as a long, "\"ok\"" gives the string ok, "true" gives true,
        /// while {"a":1} or [1,2] comes back as the same JSON text; text that fails to parse is
        /// returned unchanged.
        /// </summary>
        private static object DecodeScriptResult(string json) {
            if (string.IsNullOrEmpty(json) || json == "null" || json == "undefined") {
                return null;
            }
            try {
                JValue value = JToken.Parse(json) as JValue;
                if (value != null) {
                    return value.Value; // primitive JSON -> CLR value
                }
                return json; // objects / arrays are returned as their JSON
            } catch (Exception) {
                return json;
            }
        }

        /// <summary>
        /// The bridge is kept even before initialization so InitializeAsync, also after
        /// RecreateControl, registers it; once the core is ready, registration is queued on the
        /// dispatcher and its errors are only logged.
        /// </summary>
        public void AttachBridge(object bridge) {
            _bridge = bridge;
            if (Core == null) {
                return; // registered once the control is ready
            }
            _control.Dispatcher.InvokeAsync(async delegate {
                try {
                    await RegisterBridgeAsync(Core, bridge);
                } catch (Exception ex) {
                    _logger.Error(ex, "Unable to attach window.external bridge");
                }
            });
        }

        /// <summary>
        /// Adds the host object and marks it registered; NavigationStarting later withdraws it for
        /// non-Arc targets. The shim is added for every future document and run once in the current
        /// one, and that run is not awaited.
        /// </summary>
        private async Task RegisterBridgeAsync(CoreWebView2 core, object bridge) {
            core.AddHostObjectToScript("external", bridge);
            _bridgeRegistered = true;
            // Pages call window.external synchronously through a small shim over the host object.
            string shim = BuildExternalShimScript(bridge);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(shim);
            // The shim must also exist in the page that has already loaded.
            core.ExecuteScriptAsync(shim);
            _logger.Debug("window.external bridge registered ({0})", bridge.GetType().Name);
        }

        /// <summary>
        /// Each public instance method of the bridge becomes a plain function forwarding positional
        /// arguments to the synchronous host proxy. For Open(string name, int count) the script
        /// gets Open:function(a0,a1){return host.Open(a0,a1);}, so page code calls
        /// window.external.Open(...) and receives the value directly.
        /// </summary>
        private static string BuildExternalShimScript(object bridge) {
            StringBuilder shim = new StringBuilder();
            shim.Append("(function(){var host=chrome.webview.hostObjects.sync.external;window.external={");
            bool first = true;
            foreach (System.Reflection.MethodInfo method in bridge.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                // IsSpecialName drops property and event accessors such as get_ and add_ methods,
                // along with the methods inherited from object.
                if (method.DeclaringType == typeof(object) || method.IsSpecialName) {
                    continue;
                }
                string parameters = string.Join(",", method.GetParameters().Select((parameter, index) => "a" + index));
                if (!first) {
                    shim.Append(",");
                }
                shim.AppendFormat("{0}:function({1}){{return host.{0}({1});}}", method.Name, parameters);
                first = false;
            }
            shim.Append("};})();");
            return shim.ToString();
        }

        /// <summary>
        /// Runs per navigation on the target URI before the new document loads, so a page from
        /// another host starts without the host object; nothing changes when no bridge is attached,
        /// there is no core, or the state already matches.
        /// </summary>
        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // Host objects are handed only to Arc pages; calls from other origins find no bridge.
            if (_bridge == null || Core == null) {
                return;
            }
            bool arc = IsArcOrigin(e.Uri);
            try {
                if (arc && !_bridgeRegistered) {
                    Core.AddHostObjectToScript("external", _bridge);
                    _bridgeRegistered = true;
                } else if (!arc && _bridgeRegistered) {
                    Core.RemoveHostObjectFromScript("external");
                    _bridgeRegistered = false;
                    _logger.Info("window.external withheld from non-Arc origin: {0}", e.Uri);
                }
            } catch (Exception ex) {
                _logger.Warn(ex, "Unable to update the window.external exposure for {0}", e.Uri);
            }
        }

        private bool IsArcOrigin(string url) {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) {
                return _bridgeRegistered; // about:blank, data: and similar keep the current exposure
            }
            string arcUrl = _arcUrlProvider != null ? _arcUrlProvider() : null;
            Uri arc;
            if (string.IsNullOrEmpty(arcUrl) || !Uri.TryCreate(arcUrl, UriKind.Absolute, out arc)) {
                return false; // Arc URL not configured: no origin is Arc's
            }
            return IsSameHost(uri, arc);
        }

        private static bool IsSameHost(Uri a, Uri b) {
            return a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase);
        }
        public void Print() {
            // Opens the browser's print dialog; does nothing before initialization or after
            // disposal.
            if (Core != null) {
                Core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
        }
        public void OpenDevTools() {
            if (Core != null) {
                Core.OpenDevToolsWindow();
            }
        }

        /// <summary>
        /// Runs on the UI thread, like every access to _pendingDownloads. The callback gets false
        /// at once when the core is absent, false if the anchor script fails, and otherwise the
        /// outcome reported through DownloadStarting.
        /// </summary>
        public void Download(string url, string filePath, Action<bool> completed) {
            if (!_control.Dispatcher.CheckAccess()) {
                _control.Dispatcher.InvokeAsync(() => Download(url, filePath, completed));
                return;
            }
            if (Core == null) {
                _logger.Warn("Download before WebView2 is ready; ignored: {0}", url);
                if (completed != null) {
                    completed(false);
                }
                return;
            }
            // Blob URLs lose their query; the download then starts through a synthetic
            // anchor click so DownloadStarting can match it to the chosen file path.
            string downloadUrl = url;
            if (Helper.IsBlob(url)) {
                int separator = downloadUrl.IndexOf('?');
                if (separator >= 0) {
                    downloadUrl = downloadUrl.Substring(0, separator);
                }
            }
            string key = CanonicalUrl(downloadUrl);
            // Registered before the click is scripted so DownloadStarting, which can fire as soon
            // as the click runs, finds the entry.
            _pendingDownloads[key] = new PendingDownload { FilePath = filePath, Completed = completed };
            // Both arguments go through JSON serialization, giving quoted and escaped JavaScript
            // string literals; only the file-name part of filePath becomes the download attribute,
            // e.g. C:\out\plan.xlsx gives plan.xlsx.
            string script = string.Format("(function(u,n){{var a=document.createElement('a');a.href=u;a.download=n;a.style.display='none';(document.body||document.documentElement).appendChild(a);a.click();a.remove();}})({0},{1});", Newtonsoft.Json.JsonConvert.SerializeObject(downloadUrl), Newtonsoft.Json.JsonConvert.SerializeObject(System.IO.Path.GetFileName(filePath)));
            // If the script cannot run, the download is reported as failed.
            _control.Dispatcher.InvokeAsync(async delegate {
                try {
                    if (Core == null) {
                        throw new InvalidOperationException("browser disposed");
                    }
                    await Core.ExecuteScriptAsync(script);
                } catch (Exception ex) {
                    _logger.Error(ex, "Unable to start the download of {0}", url);
                    PendingDownload pending;
                    // Failure is reported only if DownloadStarting has not already claimed the
                    // entry.
                    if (_pendingDownloads.TryGetValue(key, out pending)) {
                        _pendingDownloads.Remove(key);
                        Action<bool> failed = pending.Completed;
                        if (failed != null) {
                            failed(false);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Unparsable input is returned unchanged and still serves as a key.
        /// </summary>
        private static string CanonicalUrl(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : url;
        }

        /// <summary>
        /// Removes the entry it returns, so each pending download is claimed once. An exact
        /// canonical match wins; failing that, a sole pending entry is taken whatever URL the
        /// operation reports, and with two or more unmatched entries the download is treated as
        /// unrequested.
        /// </summary>
        private bool TryTakePendingDownload(string uri, out PendingDownload pending) {
            pending = null;
            if (_pendingDownloads.Count == 0) {
                return false;
            }
            string key = uri == null ? null : CanonicalUrl(uri);
            if (key != null && _pendingDownloads.TryGetValue(key, out pending)) {
                _pendingDownloads.Remove(key);
                return true;
            }
            if (_pendingDownloads.Count == 1) {
                // The download may report a different URL; a single pending one is matched by elimination.
                KeyValuePair<string, PendingDownload> only = _pendingDownloads.First();
                _logger.Debug("Download {0} matched to pending {1} by elimination", uri, only.Key);
                pending = only.Value;
                _pendingDownloads.Remove(only.Key);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calls finished once, on the first state change that leaves InProgress: Completed gives
        /// true, Interrupted gives false and is logged with its reason. The handler unsubscribes
        /// itself first so later state changes cannot call it again.
        /// </summary>
        private static void WhenDownloadFinished(CoreWebView2DownloadOperation operation, Action<bool> finished) {
            EventHandler<object> handler = null;
            handler = (sender, unused) => {
                if (operation.State == CoreWebView2DownloadState.InProgress) {
                    return;
                }
                operation.StateChanged -= handler;
                bool success = operation.State == CoreWebView2DownloadState.Completed;
                if (!success) {
                    _logger.Error("Download of {0} did not complete: {1} ({2})", new object[] { operation.Uri, operation.State, operation.InterruptReason });
                }
                finished(success);
            };
            operation.StateChanged += handler;
        }

        /// <summary>
        /// Returns null with notReadyReason set when the core is absent, the read times out or it
        /// throws; an empty list means the read succeeded but found no usable cookies. A null from
        /// the pumped wait is reported as a timeout.
        /// </summary>
        public List<System.Net.Cookie> TryReadCookies(string url, out string notReadyReason) {
            notReadyReason = null;
            // Core reads the control, which only its own thread may touch.
            if ((_control.Dispatcher.CheckAccess() ? Core : _control.Dispatcher.Invoke(() => Core)) == null) {
                notReadyReason = "webview2 control not initialised yet";
                return null;
            }
            try {
                List<System.Net.Cookie> cookies;
                if (_control.Dispatcher.CheckAccess()) {
                    // Pump while waiting: the cookie callback completes on this thread.
                    cookies = PumpUntilComplete(ReadCookiesAsync(url), "Cookie read for " + url, SyncCallTimeoutMs);
                } else {
                    Task<List<System.Net.Cookie>> task = _control.Dispatcher.InvokeAsync(() => ReadCookiesAsync(url)).Task.Unwrap();
                    cookies = task.Wait(SyncCallTimeoutMs) ? task.Result : null;
                }
                if (cookies == null) {
                    notReadyReason = "browser cookie read timed out";
                }
                return cookies;
            } catch (Exception ex) {
                _logger.Warn(ex, "Browser cookie read failed for {0}", url);
                notReadyReason = "browser cookie read failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Only name, value, domain and path are carried over. Empty-named cookies are skipped, and
        /// one that System.Net.Cookie rejects, whose constructor and setters throw CookieException
        /// on values they do not accept, is logged and skipped so the rest are still returned.
        /// </summary>
        private async Task<List<System.Net.Cookie>> ReadCookiesAsync(string url) {
            List<CoreWebView2Cookie> cookies = await Core.CookieManager.GetCookiesAsync(url);
            List<System.Net.Cookie> result = new List<System.Net.Cookie>();
            if (cookies == null) {
                return result;
            }
            foreach (CoreWebView2Cookie cookie in cookies) {
                if (string.IsNullOrEmpty(cookie.Name)) {
                    continue;
                }
                try {
                    System.Net.Cookie converted = new System.Net.Cookie(cookie.Name, cookie.Value);
                    if (!string.IsNullOrEmpty(cookie.Domain)) {
                        converted.Domain = cookie.Domain;
                    }
                    if (!string.IsNullOrEmpty(cookie.Path)) {
                        converted.Path = cookie.Path;
                    }
                    result.Add(converted);
                } catch (Exception ex) {
                    _logger.Warn(ex, "Skipping browser cookie that could not be converted: {0}", cookie.Name);
                }
            }
            return result;
        }
        /// <summary>
        /// Uses synchronous Invoke, so a caller on another thread returns only after disposal. The
        /// flag is set before Dispose so Core turns null at once, which stops pending
        /// InitializeAsync steps and turns later calls into no-ops; a second call returns early.
        /// </summary>
        public void DisposeWebView() {
            if (!_control.Dispatcher.CheckAccess()) {
                _control.Dispatcher.Invoke((Action)DisposeWebView);
                return;
            }
            if (_disposed) {
                return;
            }
            _disposed = true;
            try {
                _control.Dispose();
            } catch (Exception ex) {
                _logger.Warn(ex, "Error disposing WebView2 control");
            }
        }

        private void Core_ServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e) {
            // Leaves the decision to WebView2's default handling.
            e.Action = CoreWebView2ServerCertificateErrorAction.Default;
        }

        private void Core_ClientCertificateRequested(object sender, CoreWebView2ClientCertificateRequestedEventArgs e) {
            // Continue without a client certificate instead of prompting.
            _logger.Info("Client certificate requested by {0}:{1} - continuing without certificate", e.Host, e.Port);
            e.Handled = true;
        }

        private void Core_BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e) {
            // Only logged; the browser shows its own credential dialog.
            _logger.Warn("Server {0} requested credentials interactively (challenge {1}); the browser will show its credential dialog", e.Uri, SSODiagnostics.AuthSchemes(e.Challenge));
        }

        /// <summary>
        /// Subscribed only when the constructor allowed permission requests; otherwise this never
        /// runs.
        /// </summary>
        private void Core_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e) {
            // Arc pages are granted without prompting; other origins get WebView2's own prompt.
            if (IsArcPermissionOrigin(e.Uri)) {
                e.State = CoreWebView2PermissionState.Allow;
            }
        }

        /// <summary>
        /// Unlike IsArcOrigin, non-HTTP(S) origins give false rather than the current bridge state;
        /// an empty or unparsable Arc URL grants no origin.
        /// </summary>
        private bool IsArcPermissionOrigin(string url) {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) {
                return false;
            }
            string arcUrl = _arcUrlProvider != null ? _arcUrlProvider() : null;
            Uri arc;
            if (string.IsNullOrEmpty(arcUrl) || !Uri.TryCreate(arcUrl, UriKind.Absolute, out arc)) {
                return false; // Arc URL not configured: no origin is Arc's
            }
            return IsSameHost(uri, arc);
        }

        private void Core_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            EventHandler<BrowserNewWindowEventArgs> handler = NewWindowRequested;
            if (handler == null) {
                return; // no subscriber: WebView2's default handling applies
            }
            BrowserNewWindowEventArgs args = new BrowserNewWindowEventArgs { TargetUrl = e.Uri, Accepted = false };
            handler(this, args);
            // Handled is the inverse of Accepted: a subscriber that leaves Accepted false
            // suppresses the new window, and one that sets it true lets WebView2 open it.
            e.Handled = !args.Accepted;
        }

        /// <summary>
        /// Downloads claimed through TryTakePendingDownload go to their chosen path without UI. Any
        /// other download raises DownloadStarting with ShowDialog true; the subscriber may change
        /// FilePath or turn the dialog off.
        /// </summary>
        private void Core_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            string uri = operation == null ? null : operation.Uri;
            PendingDownload pending;
            if (TryTakePendingDownload(uri, out pending)) {
                // Requested download: save silently to the chosen path.
                e.ResultFilePath = pending.FilePath;
                e.Handled = true;
                if (operation == null) {
                    // No operation to observe; report failure right away.
                    if (pending.Completed != null) {
                        pending.Completed(false);
                    }
                } else {
                    WhenDownloadFinished(operation, success => {
                        if (pending.Completed != null) {
                            pending.Completed(success);
                        }
                    });
                }
                return;
            }
            // Other downloads ask for the file name with a Save As dialog unless a subscriber turns it off.
            BrowserDownloadStartingEventArgs args = new BrowserDownloadStartingEventArgs { Url = uri, FilePath = e.ResultFilePath, ShowDialog = true };
            if (DownloadStarting != null) {
                DownloadStarting(this, args);
            }
            e.ResultFilePath = args.FilePath;
            // The finish hook is attached before any dialog; DownloadCompleted fires only for the
            // Completed state, carrying the operation's final path.
            if (operation != null) {
                WhenDownloadFinished(operation, success => {
                    if (success && DownloadCompleted != null) {
                        DownloadCompleted(this, new BrowserDownloadCompletedEventArgs { FullPath = operation.ResultFilePath });
                    }
                });
            }
            if (!args.ShowDialog) {
                // Download silently to the given path.
                e.Handled = true;
                return;
            }
            // Handled hides WebView2's own download UI; the deferral keeps the event open until
            // the dialog, run later from the dispatcher queue rather than inside this event, has
            // set ResultFilePath or Cancel.
            e.Handled = true;
            Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral = e.GetDeferral();
            _control.Dispatcher.InvokeAsync(delegate {
                try {
                    System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog {
                        Filter = "All files (*.*)|*.*",
                        FilterIndex = 0,
                        RestoreDirectory = true,
                        CreatePrompt = false,
                        OverwritePrompt = true,
                        FileName = System.IO.Path.GetFileName(e.ResultFilePath ?? ""),
                        Title = "Save As"
                    };
                    // OK takes the chosen path; Cancel or closing the dialog cancels the download.
                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        e.ResultFilePath = saveFileDialog.FileName;
                    } else {
                        e.Cancel = true;
                    }
                } catch (Exception ex) {
                    _logger.Error(ex, "Save As dialog failed; canceling download of {0}", uri);
                    e.Cancel = true;
                } finally {
                    // Completed in finally so the download never stays waiting, even when the
                    // dialog throws.
                    deferral.Complete();
                }
            });
        }

        private void Core_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (_suppressLoadCompletedForErrorPage) {
                // Our own error page (NavigateToString) completing - must not be
                // reported as a successful page load.
                _suppressLoadCompletedForErrorPage = false;
                _showingErrorPage = true;
                return;
            }
            if (e.IsSuccess) {
                _showingErrorPage = false;
                SignalPageLoad(true);
                if (LoadCompleted != null) {
                    LoadCompleted(this, new BrowserLoadCompletedEventArgs { Url = Url });
                }
                return;
            }
            // An aborted navigation is not reported; the current page stays until
            // the next navigation completes.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted) {
                return;
            }
            // A 500 answer that was not counted as success above, for example, completes the
            // waiters with true and raises LoadCompleted, not LoadFailed.
            if (e.HttpStatusCode >= 400) {
                // An HTTP error status still delivers the server's own page; report it as loaded.
                _logger.Info("Navigation completed with HTTP {0} at {1}; showing the server's page", e.HttpStatusCode, Url);
                _showingErrorPage = false;
                SignalPageLoad(true);
                if (LoadCompleted != null) {
                    LoadCompleted(this, new BrowserLoadCompletedEventArgs { Url = Url });
                }
                return;
            }
            // The first-load task is left as it is, so WaitForPageLoad keeps waiting; only an
            // armed next-page waiter receives false.
            SignalPageLoad(false);
            BrowserLoadFailedEventArgs args = new BrowserLoadFailedEventArgs {
                Url = Url,
                ErrorCode = e.WebErrorStatus.ToString(),
                HttpStatusCode = e.HttpStatusCode
            };
            if (LoadFailed != null) {
                LoadFailed(this, args);
            }
            // Subscribers may fill ErrorHtml; the flag makes the completion of that HTML count as
            // the error page rather than as a load.
            if (!string.IsNullOrEmpty(args.ErrorHtml) && Core != null) {
                _suppressLoadCompletedForErrorPage = true;
                Core.NavigateToString(args.ErrorHtml);
            }
        }

        /// <summary>
        /// Traces the window's requests, responses and failures through the DevTools
        /// Network domain. A redirect reuses the request id and arrives via
        /// requestWillBeSent with redirectResponse.
        /// </summary>
        private async Task EnableNetworkTraceAsync(CoreWebView2 core) {
            // Handlers are subscribed before Network.enable so no event is missed once it is
            // enabled. Any failure is only logged, and the view keeps working without the trace.
            try {
                Dictionary<string, Action<JObject, string>> traces = new Dictionary<string, Action<JObject, string>> {
                    { "Network.requestWillBeSent", TraceRequest },
                    { "Network.requestWillBeSentExtraInfo", TraceRequestCredentials },
                    { "Network.responseReceived", TraceResponse },
                    { "Network.responseReceivedExtraInfo", TraceResponseCookies },
                    { "Network.loadingFailed", TraceLoadingFailed },
                    { "Network.loadingFinished", delegate (JObject parameters, string id) { Forget(parameters); } }
                };
                foreach (KeyValuePair<string, Action<JObject, string>> entry in traces) {
                    // Copied into locals that the handler captures, so each subscription keeps its
                    // own name and action.
                    string eventName = entry.Key;
                    Action<JObject, string> trace = entry.Value;
                    core.GetDevToolsProtocolEventReceiver(eventName).DevToolsProtocolEventReceived += delegate (object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs eventArgs) {
                        TraceNetworkEvent(eventName, eventArgs.ParameterObjectAsJson, trace);
                    };
                }
                await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                _logger.Info("Net trace: enabled for this browser window");
            } catch (Exception ex) {
                _logger.Warn(ex, "Net trace: unable to enable it for this browser window; SSO diagnostics will lack the per-response detail");
            }
        }

        private void TraceNetworkEvent(string eventName, string json, Action<JObject, string> trace) {
            // The -ExtraInfo events matter only when a credential or cookie header is present.
            if (eventName == "Network.requestWillBeSentExtraInfo" && json.IndexOf("Authorization", StringComparison.OrdinalIgnoreCase) < 0) {
                return;
            }
            if (eventName == "Network.responseReceivedExtraInfo" && json.IndexOf("Set-Cookie", StringComparison.OrdinalIgnoreCase) < 0) {
                return;
            }
            try {
                JObject parameters = JObject.Parse(json);
                string id = (string)parameters["requestId"] ?? "";
                // Only the last six characters of the id are logged, e.g. ABCDEF123456 becomes
                // 123456; ids of six or fewer are kept whole.
                string shortId = id.Length > 6 ? id.Substring(id.Length - 6) : id;
                trace(parameters, shortId);
            } catch (Exception ex) {
                _logger.Debug(ex, "Net trace: unable to process {0}", eventName);
            }
        }

        /// <summary>
        /// Every request, traced type or not, is remembered so later response and failure lines can
        /// name it. A redirect arrives as another requestWillBeSent with redirectResponse under the
        /// same id and is logged whatever its type.
        /// </summary>
        private void TraceRequest(JObject parameters, string id) {
            string type = (string)parameters["type"] ?? "";
            JToken request = parameters["request"];
            string url = (string)request?["url"];
            Remember(parameters, type + " " + url);
            JToken redirect = parameters["redirectResponse"];
            if (redirect != null && redirect.Type == JTokenType.Object) {
                _logger.Info("Net trace [{0}] redirect {1} from {2} to {3}", new object[] { id, (int?)redirect["status"], SSODiagnostics.RedactUrl((string)redirect["url"]), SSODiagnostics.RedactUrl(url) });
            } else if (TracedResourceTypes.Contains(type)) {
                _logger.Info("Net trace [{0}] {1} {2} {3}", new object[] { id, type, request != null ? (string)request["method"] : "", SSODiagnostics.RedactUrl(url) });
            }
        }

        /// <summary>
        /// Logs only what SSODiagnostics.AuthSchemes returns for Authorization, or for
        /// Proxy-Authorization when the first is absent; with neither header nothing is logged.
        /// </summary>
        private void TraceRequestCredentials(JObject parameters, string id) {
            string authorization = HeaderValue(parameters["headers"], "Authorization") ?? HeaderValue(parameters["headers"], "Proxy-Authorization");
            if (!string.IsNullOrEmpty(authorization)) {
                _logger.Info("Net trace [{0}] request sent with credentials, scheme {1}", id, SSODiagnostics.AuthSchemes(authorization));
            }
        }

        /// <summary>
        /// Traced types are always logged, other types only for 401, 407 or a 3xx status: an Image
        /// answered 200 is skipped, a Script answered 302 or 401 is logged. A missing status counts
        /// as 0, and the URL falls back to the description remembered for the request id.
        /// </summary>
        private void TraceResponse(JObject parameters, string id) {
            string type = (string)parameters["type"] ?? "";
            JToken response = parameters["response"];
            int status = (int?)response?["status"] ?? 0;
            if (!TracedResourceTypes.Contains(type) && status != 401 && status != 407 && (status < 300 || status >= 400)) {
                return; // other subresources are not traced
            }
            JToken headers = response?["headers"];
            string wwwAuthenticate = HeaderValue(headers, "WWW-Authenticate") ?? HeaderValue(headers, "Proxy-Authenticate");
            string location = HeaderValue(headers, "Location");
            string responseUrl = (string)response?["url"];
            _logger.Info("Net trace [{0}] {1} response {2} {3} wwwAuth=[{4}] location=[{5}] url={6}", new object[] { id, type, status, response != null ? (string)response["statusText"] : "", SSODiagnostics.AuthSchemes(wwwAuthenticate), SSODiagnostics.RedactUrl(location) ?? "", SSODiagnostics.RedactUrl(responseUrl ?? Lookup(parameters)) });
        }

        /// <summary>
        /// Only cookie names reach the log; the values are dropped after parsing with the same
        /// routine used for response headers.
        /// </summary>
        private void TraceResponseCookies(JObject parameters, string id) {
            string setCookie = HeaderValue(parameters["headers"], "Set-Cookie");
            if (string.IsNullOrEmpty(setCookie)) {
                return;
            }
            List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();
            ParseSetCookies(setCookie, cookies);
            if (cookies.Count > 0) {
                _logger.Info("Net trace [{0}] response {1} sets cookies [{2}]", id, (int?)parameters["statusCode"], string.Join(",", cookies.Select(cookie => cookie.Name)));
            }
        }

        /// <summary>
        /// Canceled requests log at Debug and other failures at Warn; the id is forgotten once its
        /// failure is logged, as loadingFinished does for completed requests.
        /// </summary>
        private void TraceLoadingFailed(JObject parameters, string id) {
            bool canceled = (bool?)parameters["canceled"] ?? false;
            _logger.Log(canceled ? LogLevel.Debug : LogLevel.Warn, "Net trace [{0}] loading failed: {1} canceled={2} blockedReason={3} for {4}", new object[] { id, (string)parameters["errorText"], canceled, (string)parameters["blockedReason"] ?? "", SSODiagnostics.RedactUrl(Lookup(parameters)) });
            Forget(parameters);
        }

        private void Remember(JObject parameters, string description) {
            string id = (string)parameters["requestId"] ?? "";
            lock (_tracedRequests) {
                // Once the map holds more than 500 ids it is emptied before adding, so it never
                // exceeds 501 entries; ids dropped that way later log as <unknown request>. A
                // repeated id, as on a redirect, overwrites its description.
                if (_tracedRequests.Count > 500) {
                    _tracedRequests.Clear(); // bounds the map
                }
                _tracedRequests[id] = description;
            }
        }

        private string Lookup(JObject parameters) {
            string id = (string)parameters["requestId"] ?? "";
            lock (_tracedRequests) {
                string description;
                return _tracedRequests.TryGetValue(id, out description) ? description : "<unknown request>";
            }
        }

        private void Forget(JObject parameters) {
            string id = (string)parameters["requestId"] ?? "";
            lock (_tracedRequests) {
                _tracedRequests.Remove(id);
            }
        }

        /// <summary>
        /// Names are matched ignoring case; a headers token that is absent or not an object gives
        /// null, as does an absent header.
        /// </summary>
        private static string HeaderValue(JToken headers, string name) {
            JObject values = headers as JObject;
            return values == null ? null : (string)values.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Browser-process exit rebuilds the whole control, queued with BeginInvoke so disposal
        /// happens after this handler returns; render-process exit navigates the same core again.
        /// Other failure kinds are only logged.
        /// </summary>
        private void Core_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
            _logger.Error("WebView2 process failure: {0} (reason {1}, exit code {2}) while at {3}", new object[] { e.ProcessFailedKind, e.Reason, e.ExitCode, _lastUrl });
            switch (e.ProcessFailedKind) {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // The browser process is gone: the control must be recreated.
                    _control.Dispatcher.BeginInvoke((Action)RecreateControl);
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    // The page is blank; navigate to the known URL again, or reload.
                    if (Core != null) {
                        _showingErrorPage = false;
                        if (_lastUrl != null) {
                            Core.Navigate(_lastUrl);
                        } else {
                            Core.Reload();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The new core starts without host objects, so _bridgeRegistered is reset and
        /// InitializeAsync registers the kept _bridge again, then navigates to _pendingUrl. Pending
        /// downloads belonged to the failed browser and get false before the map is cleared.
        /// _firstPageLoad stays completed, so WaitForPageLoad does not wait for the new control.
        /// </summary>
        private void RecreateControl() {
            if (_disposed) {
                return;
            }
            _logger.Warn("Recreating the WebView2 control after a browser process failure");
            Microsoft.Web.WebView2.Wpf.WebView2 previous = _control;
            ContextMenu menu = previous.ContextMenu;
            _bridgeRegistered = false;
            _pendingUrl = _lastUrl;
            foreach (PendingDownload pending in _pendingDownloads.Values) {
                if (pending.Completed != null) {
                    pending.Completed(false);
                }
            }
            _pendingDownloads.Clear();
            try {
                previous.Dispose();
            } catch (Exception ex) {
                _logger.Warn(ex, "Error disposing the failed WebView2 control");
            }
            CreateControl();
            // Creation already queues InitializeAsync, which navigates to _pendingUrl.
            ((FrameworkElement)_control).ContextMenu = menu;
        }

        /// <summary>
        /// Forwards a page's request to close its window; the view itself closes or disposes
        /// nothing.
        /// </summary>
        private void Core_WindowCloseRequested(object sender, object e) {
            if (CloseRequested != null) {
                CloseRequested(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Headers are copied into Request and Response inside the event, then subscribers run
        /// through ResponseDispatcher: off the UI thread, one at a time and in arrival order, so a
        /// slow handler delays later responses but not the browser. The handler list is read once,
        /// and each handler exception is logged per response.
        /// </summary>
        private void Core_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e) {
            try {
                if (e.Request == null || e.Response == null || string.IsNullOrEmpty(e.Request.Uri)) {
                    return;
                }
                Request request = new Request(e.Request.Uri);
                if (e.Request.Headers != null) {
                    foreach (KeyValuePair<string, string> header in e.Request.Headers) {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }
                Response response = new Response(e.Response.StatusCode);
                if (e.Response.Headers != null) {
                    foreach (KeyValuePair<string, string> header in e.Response.Headers) {
                        response.Headers.Add(header.Key, header.Value);
                        // Each Set-Cookie value is also parsed into Response.Cookies.
                        if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) {
                            ParseSetCookies(header.Value, response.Cookies);
                        }
                    }
                }
                EventHandler<BrowserResponseReceivedEventArgs> handler = ResponseReceived;
                if (handler != null) {
                    ResponseDispatcher.StartNew(() => {
                        try {
                            handler(this, new BrowserResponseReceivedEventArgs { Request = request, Response = response });
                        } catch (Exception ex) {
                            _logger.Error(ex, "ResponseReceived handler failed for {0}", request.Url);
                        }
                    });
                }
            } catch (Exception ex) {
                _logger.Error(ex, "Unable to process response headers");
            }
        }

        /// <summary>
        /// Each line of the header value is one cookie; only its first name=value pair and the
        /// Domain, Path, HttpOnly and Secure attributes are used. Example: "sid=abc; Path=/;
        /// HttpOnly" plus a line "lang=en" gives sid with path / and HttpOnly, and lang. An entry
        /// such as "=x" or one without "=" is skipped, as is any cookie System.Net.Cookie rejects.
        /// </summary>
        private static void ParseSetCookies(string setCookieHeader, List<System.Net.Cookie> cookies) {
            foreach (string entry in setCookieHeader.Split('\n')) {
                try {
                    string[] parts = entry.Split(';');
                    int separator = parts[0].IndexOf('=');
                    if (separator <= 0) {
                        continue;
                    }
                    string name = parts[0].Substring(0, separator).Trim();
                    string value = parts[0].Substring(separator + 1).Trim();
                    if (name.Length == 0) {
                        continue;
                    }
                    System.Net.Cookie cookie = new System.Net.Cookie(name, value);
                    for (int i = 1; i < parts.Length; i++) {
                        string attribute = parts[i].Trim();
                        int attributeSeparator = attribute.IndexOf('=');
                        // An attribute without "=" keeps its whole text as the name and an empty
                        // value, which is how flags like Secure are recognised.
                        string attributeName = attributeSeparator > 0 ? attribute.Substring(0, attributeSeparator).Trim() : attribute;
                        string attributeValue = attributeSeparator > 0 ? attribute.Substring(attributeSeparator + 1).Trim() : "";
                        if (attributeName.Equals("Domain", StringComparison.OrdinalIgnoreCase) && attributeValue.Length > 0) {
                            cookie.Domain = attributeValue;
                        } else if (attributeName.Equals("Path", StringComparison.OrdinalIgnoreCase) && attributeValue.Length > 0) {
                            cookie.Path = attributeValue;
                        } else if (attributeName.Equals("HttpOnly", StringComparison.OrdinalIgnoreCase)) {
                            cookie.HttpOnly = true;
                        } else if (attributeName.Equals("Secure", StringComparison.OrdinalIgnoreCase)) {
                            cookie.Secure = true;
                        }
                    }
                    cookies.Add(cookie);
                } catch (Exception) {
                    // A malformed cookie is skipped.
                }
            }
        }

        /// <summary>
        /// With no WPF menu set, the event is left unhandled; otherwise Handled keeps WebView2 from
        /// showing a menu of its own.
        /// </summary>
        private void Core_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e) {
            ContextMenu menu = _control.ContextMenu;
            if (menu == null) {
                return;
            }
            // PlacementTarget and IsOpen belong to the UI thread, where this event arrives.
            e.Handled = true;
            _control.Dispatcher.BeginInvoke((Action)delegate {
                menu.PlacementTarget = _control;
                menu.IsOpen = true;
            });
        }

        private void Control_ZoomFactorChanged(object sender, EventArgs e) {
            if (ZoomFactorChanged != null) {
                ZoomFactorChanged(this, EventArgs.Empty);
            }
        }
    }
}
