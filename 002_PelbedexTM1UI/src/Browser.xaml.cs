/*
 * Hosts one browser view and turns its events into the SSO flow. The constructor creates the view
 * inside browserHost and subscribes to its load, failure, close and response events. Show tags the
 * URL, records the attempt and loads it. A navigation or response whose URL starts with the app's
 * UrlInUse followed by /auth/token marks completion once under a lock, tells the app, and then
 * closes the window. A pooled window turns that close into a hide and reset so it can be shown
 * again, and retries a failed navigation once after a delay.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Code-behind for the browser-hosted window. The browser view is created inside the
    /// browserHost border.
    /// </summary>
    public partial class Browser : Window
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        private IBrowserView _browserView;

        /// <summary>
        /// True for the shared SSO window: closing it with the normal X button hides it and resets
        /// it for reuse instead of disposing it, unless the app is closing or reloading.
        /// </summary>
        public bool IsPooled { get; private set; }

        /// <summary>
        /// True while the window is serving an SSO request, between its last show and its
        /// reset for reuse.
        /// </summary>
        public bool IsInUse { get; private set; }

        /// <summary>
        /// The window's browser view.
        /// </summary>
        internal IBrowserView BrowserView => _browserView;

        /// <summary>
        /// Creates an ordinary window that is disposed on close, not pooled.
        /// </summary>
        public Browser(App app) : this(app, false) { }

        // Guards the once-only SSO completion notification: a completing handshake can match the
        // completion-URL test from several responses and navigations.
        private readonly object _ssoLock = new object();

        /// <summary>
        /// Creates the window; <c>pooled</c> marks it as the shared, reusable SSO window.
        /// </summary>
        public Browser(App app, bool pooled)
        {
            // Initialize components
            _app = app;
            // Set before the view is created, because CreateView and the Closing handler both
            // depend on it.
            IsPooled = pooled;
            InitializeComponent();

            Title = _app.Title;
            Icon = _app.Icon;
            Closing += Browser_Closing;

            // The view lives inside the browserHost border declared in the XAML.
            _browserView = app.BrowserFactory.CreateView(browserHost, false, pooled);

            // The same event manager goes to the bridge, so page calls and view events go through
            // one object for this view.
            var eventManager = new BrowserEventManager(app, this._browserView);

            this._browserView.AttachBridge(new BrowserBridge(app, this, eventManager));
            this._browserView.LoadCompleted += Browser_LoadCompleted;
            this._browserView.LoadFailed += Browser_LoadFailed;
            this._browserView.CloseRequested += Browser_CloseRequested;
            this._browserView.ResponseReceived += Browser_ResponseReceived;
        }

        /// <summary>
        /// Delay before the single retry of a failed navigation in the pooled SSO window.
        /// One retry, ever: a second failure is logged and not retried.
        /// </summary>
        private const int RetryDelayMs = 2000;
        /// <summary>
        /// Set by the first retry and cleared only by ResetForReuse, so each pooled session gets at
        /// most one retry.
        /// </summary>
        private bool _retried;
        // Timer for the delayed retry; stopped and cleared by the reset.
        private DispatcherTimer _retryTimer;
        // The address of the current attempt; the retry reloads it.
        private string _requestedUrl;
        // When the window was last shown; the lifetime is logged when it closes.
        private DateTime _shownAt;
        // Set once this window has reported its SSO completion; reset for pool reuse so the next
        // handshake notifies again.
        private bool _ssoCompleteNotified;

        /// <summary>
        /// Retries a failed navigation of the pooled SSO window once, unless the requested address
        /// is on the licensed host or SSO has already completed.
        /// </summary>
        private void Browser_LoadFailed(object sender, BrowserLoadFailedEventArgs e)
        {
            // Only a pooled window that has a requested URL and has not completed SSO is retried.
            // An unpooled window or a reset one just shows the failure.
            if (!IsPooled || string.IsNullOrEmpty(_requestedUrl) || IsSSOCompleteNotified())
            {
                return;
            }

            // The ticket cache is logged on every pooled failure, before deciding whether to
            // retry.
            SSODiagnostics.LogKerberosTicketCache("after SSO navigation failure");

            var urlInUse = _app.Settings?.UrlInUse;
            // A requested URL that starts with the app's own UrlInUse, compared without regard to
            // case, is never retried.
            if (!string.IsNullOrEmpty(urlInUse) && _requestedUrl.StartsWith(urlInUse, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var failingUrl = SSODiagnostics.RedactUrl(e.Url);
            if (_retried)
            {
                _logger.Warn("SSO window: navigation failed again ({0}, HTTP {1}) at {2}; giving up",
                    e.ErrorCode, e.HttpStatusCode, failingUrl);
                return;
            }

            _retried = true;
            _logger.Warn("SSO window: navigation failed ({0}, HTTP {1}) at {2}; retrying once in {3}ms",
                e.ErrorCode, e.HttpStatusCode, failingUrl, RetryDelayMs);

            // Keep the user from watching the raw error page during the retry delay.
            e.ErrorHtml = "<h2>Connecting...</h2><div>The first attempt did not succeed. Retrying the sign-in.</div>";
            // Stopping any earlier timer first keeps at most one retry pending.
            StopRetryTimer();
            _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RetryDelayMs) };
            // The tick stops its timer so it fires only once, then checks again. A reset sets
            // _requestedUrl to null, and completion may arrive during the delay; either one
            // cancels the reload.
            EventHandler retryTick = (timerSender, timerArgs) =>
            {
                StopRetryTimer();
                if (_requestedUrl != null && !IsSSOCompleteNotified())
                {
                    _browserView.LoadUrl(_requestedUrl);
                }
            };
            _retryTimer.Tick += retryTick;
            _retryTimer.Start();
        }

        private void StopRetryTimer()
        {
            if (_retryTimer != null)
            {
                _retryTimer.Stop();
                _retryTimer = null;
            }
        }

        /// <summary>
        /// Whether this window has already reported its SSO completion.
        /// </summary>
        private bool IsSSOCompleteNotified()
        {
            // The flag is read under the same lock NotifySSOComplete writes it with, so every
            // caller sees the latest value.
            lock (_ssoLock)
            {
                return _ssoCompleteNotified;
            }
        }

        private void Browser_CloseRequested(object sender, EventArgs e)
        {
            // Closing goes through Browser_Closing, so a pooled window hides and resets instead of
            // disposing.
            this.Close();
        }

        // A response from this host's SSO completion URL can arrive without a matching
        // navigation event, so responses are checked as well as navigations.
        private void Browser_ResponseReceived(object sender, BrowserResponseReceivedEventArgs e)
        {
            if (e.Request?.Url != null && e.Request.Url.StartsWith(_app.Settings.UrlInUse + "/auth/token"))
            {
                NotifySSOComplete($"response {e.Response.StatusCode} from {SSODiagnostics.RedactUrl(e.Request.Url)}");
            }
        }

        // Navigation-level detection of the SSO completion URL.
        private void Browser_LoadCompleted(object sender, BrowserLoadCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Url))
            {
                // Redacted once; the same text serves the log line and the completion trigger.
                var safeUrl = SSODiagnostics.RedactUrl(e.Url);
                _logger.Info("Browser window navigated: {0}", safeUrl);
                // Uses the same prefix test as the response handler, so whichever fires first
                // triggers completion.
                if (e.Url.StartsWith(_app.Settings.UrlInUse + "/auth/token"))
                {
                    NotifySSOComplete($"navigation to {safeUrl}");
                }
            }
        }

        private void NotifySSOComplete(string trigger)
        {
            // The test and the set happen together under the lock, so completion triggers that
            // arrive close together notify only once.
            lock (_ssoLock)
            {
                if (_ssoCompleteNotified)
                {
                    return;
                }
                _ssoCompleteNotified = true;
            }

            // The trigger URL is already redacted, so no single-use token reaches the log.
            _logger.Info("SSO completion detected ({0}); notifying browser windows and closing the popup", trigger);
            // The ticket cache is logged once per completion, after the flag is set.
            SSODiagnostics.LogKerberosTicketCache("after SSO completion");

            // Let the app refresh the other browser windows, then close this popup. Queued on the
            // dispatcher rather than run inline on the delivering event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The finally block closes the window even when SSOComplete throws. On a pooled
                // window that close becomes a hide and reset.
                try
                {
                    _app.SSOComplete();
                }
                finally
                {
                    Close();
                }
            }));
        }

        private void Browser_Closing(object sender, CancelEventArgs e)
        {
            // Empty when no request is active, that is, never shown or already reset. A window
            // shown 12.4 s ago logs after 12 s, with the completion state and the redacted current
            // or requested URL.
            var lifetime = _requestedUrl == null
                ? ""
                : $" after {(DateTime.UtcNow - _shownAt).TotalSeconds:F0} s ({(IsSSOCompleteNotified() ? "SSO completed" : "closed without SSO completion")}); last url: {SSODiagnostics.RedactUrl(_browserView.Url ?? _requestedUrl)}";

            // Only a pooled window hides, and only while the app is neither closing nor reloading;
            // in every other case the window really closes.
            if (IsPooled && !_app.IsClosing && !_app.IsReloading)
            {
                // Pool: hide, and reset for the next session instead of disposing
                // (see ResetForReuse).
                e.Cancel = true;
                _logger.Info("SSO window: hidden for reuse{0}", lifetime);
                Hide();
                // Hidden first, then reset, so the blank page loads out of sight.
                ResetForReuse();
                return;
            }

            _logger.Info("Browser window closing{0}", lifetime);
            // The web view is disposed on every real close except during a reload.
            if (!this._app.IsReloading)
            {
                _browserView.DisposeWebView();
            }
        }

        /// <summary>
        /// Returns the shared window to its idle state: stops a pending retry, clears the
        /// completion and retry flags, marks the window as not in use and blanks the page.
        /// </summary>
        private void ResetForReuse()
        {
            // The pending retry is stopped first so it cannot reload the old address after the
            // reset.
            StopRetryTimer();
            lock (_ssoLock)
            {
                _ssoCompleteNotified = false;
            }

            _retried = false;
            // A null request marks the window as idle: the retry tick, the failure handler and the
            // lifetime text all check it.
            _requestedUrl = null;
            IsInUse = false;

            try
            {
                // Loads a blank page so the finished session's page does not stay loaded. A
                // failure here is only logged, so the reset still completes.
                _browserView.LoadUrl("about:blank");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not blank the pooled SSO window");
            }
        }

        internal void Show(string url)
        {
            if (!url.Contains("is-desktop-window"))
            {
                if (url.Contains("?"))
                {
                    url += "&is-desktop-window";
                }
                else
                {
                    url += "?is-desktop-window";
                }
            }

            // The state is recorded before LoadUrl, so events raised during the load see the
            // current attempt and its start time.
            IsInUse = true;
            _requestedUrl = url;
            _shownAt = DateTime.UtcNow;
            _browserView.LoadUrl(url);

            // DefaultSize returns height first and then width.
            var size = _app.DefaultSize();
            Height = size[0];
            Width = size[1];
            // A pooled window may have been hidden while minimized or maximized, so it is restored
            // to normal size here.
            WindowState = WindowState.Normal;

            // The parameterless call resolves to Window.Show and does not recurse into this
            // method.
            Show();
            if (IsPooled)
            {
                // Bring the reused window to the front.
                Activate();
            }
        }

    }
}
