/*
 * Hosts a web-based server explorer page inside a WPF window and drives it by evaluating
 * JavaScript commands in the page. The constructor sizes the window, preloads the page at the
 * configured URL with certificate and permission handlers, and then attaches a script bridge
 * object. LoginSoon stores the requested instance under a shared lock and restarts a one-shot 500
 * ms timer. When the timer fires on a thread-pool thread, the elapsed handler calls the page's
 * login function and passes showing the window back through the Dispatcher. Closing either hides
 * the window or disposes the web view, depending on desktop mode and whether the app is shutting
 * down.
 */
using Pelbedex.TM1.fa;
using EO.WebBrowser;
using EO.WebEngine;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using WebControl = EO.Wpf.WebControl;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Interaction logic for ServerExplorer.xaml
    /// </summary>
    public partial class ServerExplorer
    {
        /// <summary>
        /// Static, so every ServerExplorer shares it; it guards _instanceToLogin and the starting
        /// and stopping of the debounce timer.
        /// </summary>
        private static readonly object _lock = new object();
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        /// <summary>
        /// Holds only the most recent request; earlier instances passed to LoginSoon before the
        /// timer fires are overwritten.
        /// </summary>
        private Pelbedex.TM1.API.Instance _instanceToLogin = null;
        private readonly Timer _loginDebounceTimer;

        public ServerExplorer(App app)
        {
            _app = app;
            // These defaults are set on the engine-wide options before the page is preloaded, so
            // the web views created afterward can pick them up.
            WebViewOptions options = new WebViewOptions();
            options.EnableWebSecurity = true;
            EngineOptions.Default.SetDefaultWebViewOptions(options);

            InitializeComponent();

            Icon = _app.Icon;
            Title = _app.Title + " - Explorer";

            if (app.IsDesktop)
            {
                MenuSettings.Icon = FontAwesome.ToControlImage(FontAwesome.Load("fa-list-alt", 32));
                MenuLicenseManagement.Icon = FontAwesome.ToControlImage(FontAwesome.Load("fa-id-card-o", 32));
                MenuConsole.Icon = FontAwesome.ToControlImage(FontAwesome.Load("fa-window-maximize", 32));
                MenuAbout.Icon = FontAwesome.ToControlImage(FontAwesome.Load("fa-info", 32));
            }
            else
            {
                // Outside desktop mode the menu row gets zero height, so the menu is hidden.
                menuRow.Height = new GridLength(0);
            }
            WindowState = WindowState.Normal;
            Closing += ServerExplorer_Closing;
            // Height is 80% of the primary screen, capped at 800. A 1080-pixel screen gives 864,
            // which is cut to 800, while a 900-pixel screen gives 720. Width is 90% with no cap,
            // so 1920 gives 1728.
            double height = SystemParameters.PrimaryScreenHeight * 0.8;
            if (height > 800)
            {
                height = 800;
            }
            Height = height;
            double width = SystemParameters.PrimaryScreenWidth * 0.9;
            Width = width;

            try
            {
                string url = string.Format("{0}/#/?is-desktop", _app.Settings.UrlInUse);

                // The handlers are attached before WaitOne, so events raised while the page loads
                // are handled, and WaitOne blocks the constructor until the preload finishes.
                PreloadTask task = WebView.Preload((int)Height, (int)Width, url);
                task.WebView.CertificateError += WebView_CertificateError;
                task.WebView.NeedClientCertificate += WebView_NeedClientCertificate;
                task.WebView.RequestPermissions += WebView_RequestPermissions;
                task.WaitOne();

                // A zoom factor that is missing, zero or negative is ignored, and the view's
                // default zoom stays in place.
                if (_app.Settings.ZoomFactor.HasValue)
                {
                    if (_app.Settings.ZoomFactor.Value > 0)
                    {
                        task.WebView.ZoomFactor = _app.Settings.ZoomFactor.Value;
                    }
                }

                webcontrol.WebView = task.WebView;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to preload server explorer");
                // After a failure a bare WebView is still assigned, because the lines below and
                // the other methods use webcontrol.WebView without checking it.
                webcontrol.WebView = new WebView();
            }
             
            var browserEventManager = new BrowserEventManager(_app, webcontrol);
            // The bridge gets this window and the event manager, so script in the page can call
            // back into the app.
            webcontrol.WebView.ObjectForScripting = new ServerExplorerBrowserBridge(_app, this, browserEventManager);

            // With AutoReset false, each Start makes the timer fire exactly once.
            _loginDebounceTimer = new Timer(500);
            _loginDebounceTimer.AutoReset = false;
            _loginDebounceTimer.Elapsed += LoginDebounceTimer_Elapsed;
        }


        private void WebView_RequestPermissions(object sender, RequestPermissionEventArgs e)
        {
            // Every permission request from the page is granted.
            e.Allow();
        }

        private void WebView_CertificateError(object sender, CertificateErrorEventArgs e)
        {
            // The handler only logs and calls nothing on the event arguments.
            _logger.Warn("Certificate error reported by server explorer - request is not continued");
        }

        private void WebView_NeedClientCertificate(object sender, NeedClientCertificateEventArgs e)
        {
            _logger.Info("Client certificate requested by {0}:{1} - continuing without certificate", e.Host, e.Port);
            e.ContinueWithoutCertificate();
        }

        private void LoginDebounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Pelbedex.TM1.API.Instance instanceToLogin;
            // The instance is copied under the lock, so a LoginSoon call running at the same time
            // cannot swap it while it is read.
            lock (_lock)
            {
                _loginDebounceTimer.Stop();
                instanceToLogin = _instanceToLogin;
            }

            try
            {
                // A null instance throws here; the exception is caught and logged below.
                string authHeader = instanceToLogin.AuthorizationHeader;
                if (!string.IsNullOrEmpty(authHeader))
                {
                    // Backslashes are escaped before quotes so the name is a valid single-quoted
                    // script string; for example a\b's becomes a\\b\'s. The header has its quotes
                    // removed instead of escaped.
                    string instanceName = (instanceToLogin.Name ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                    object success = webcontrol.WebView.EvalScript(string.Concat("arcLogin('", instanceName, "','", authHeader.Replace("'", ""), "')"));
                    // The window is shown only when the script returns the boolean true; null,
                    // false or any other type leaves the window as it is.
                    if (success != null && success is bool && (bool)success)
                    {
                        // The timer runs on a thread-pool thread, so showing the window is passed
                        // to the UI thread.
                        Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            try
                            {
                                Show();
                                Activate();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Unable to show login page for instance {0}", instanceToLogin.Name);
                            }
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to show login page");
            }
        }

        /// <summary>
        /// Repeated calls push the login back; calls at 0 and 300 ms make one login at about 800
        /// ms, using the second instance.
        /// </summary>
        internal void LoginSoon(API.Instance instance)
        {
            lock (_lock)
            {
                _instanceToLogin = instance;

                // Stopping and then starting a running timer restarts its full 500 ms interval.
                if (_loginDebounceTimer.Enabled)
                {
                    _loginDebounceTimer.Stop();
                    _loginDebounceTimer.Start();
                    return;
                }

                _loginDebounceTimer.Start();
            }
        }

        private void ServerExplorer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Outside desktop mode, closing only hides the window unless the app itself is
            // shutting down. Otherwise the web view is disposed before its host control.
            if (!_app.IsDesktop && !_app.IsClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                webcontrol.WebView.Dispose();
                webcontrol.Dispose();
            }
        }

        private void Show(string url)
        {
            webcontrol.WebView.LoadUrl(url);
            Show();
            Activate();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            _app.Dispose();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // arcCommand is a function defined by the loaded page; script errors are caught
                // and logged.
                webcontrol.WebView.EvalScript("arcCommand('about')");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to open about page");
            }
        }

        private void LicenseManagement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                webcontrol.WebView.EvalScript("arcCommand('licenseManagement')");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to open about page");
            }
        }

        public void ReloadInstances()
        {
            try
            {
                webcontrol.WebView.EvalScript("arcCommand('reloadInstances')");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to reload instances");
            }
        }

        /// <summary>
        /// Always returns an object. If an error occurs, the fields set before the exception keep
        /// their values and the rest stay at their defaults.
        /// </summary>
        public ArcUserPreferences GetUserPreferencesFromLocalStorage()
        {
            ArcUserPreferences userPreferences = new ArcUserPreferences();
            try
            {
                // getItem returns null for a missing key, and the as-cast then yields null too.
                var hiddenAdminHostsFromLocalStorage = webcontrol.WebView.EvalScript("localStorage.getItem(\"ngStorage-hiddenAdminHosts\")") as string;
                var hiddenConnectionsFromLocalStorage = webcontrol.WebView.EvalScript("localStorage.getItem(\"ngStorage-hiddenConnections\")") as string;
                var arcServerGroupNameFromLocalStorage = webcontrol.WebView.EvalScript("localStorage.getItem(\"ngStorage-serverGroupName\")") as string;

                // A missing entry, as on the first run, leaves its list null.
                Dictionary<string, bool> hiddenAdminHosts = hiddenAdminHostsFromLocalStorage == null ? null : JsonConvert.DeserializeObject<Dictionary<string, bool>>(hiddenAdminHostsFromLocalStorage);
                Dictionary<string, bool> hiddenConnections = hiddenConnectionsFromLocalStorage == null ? null : JsonConvert.DeserializeObject<Dictionary<string, bool>>(hiddenConnectionsFromLocalStorage);

                userPreferences.HiddenAdminHosts = hiddenAdminHosts;
                userPreferences.HiddenConnections = hiddenConnections;

                if (arcServerGroupNameFromLocalStorage != null)
                {
                    // The stored value is JSON text, so surrounding quote characters are trimmed;
                    // the stored text "Prod", quotes included, becomes Prod.
                    userPreferences.ServerGroupName = arcServerGroupNameFromLocalStorage.Trim(new[] { '"' });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to get properties from local storage in Server Browser");
            }

            return userPreferences;
        }

        public void Preferences_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                webcontrol.WebView.EvalScript("arcCommand('settings')");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to load user preferences");
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A change to connection settings restarts the application: a new process is
                // started from the entry assembly's file, and then the current one shuts down.
                SettingsDialogResult result = _app.ShowSettings();
                if (result.OK == true && result.ConnectionSettingsChanged)
                {
                    Process.Start(Application.ResourceAssembly.Location);
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to close Settings.");
            }
        }

        private void Console_Click(object sender, RoutedEventArgs e)
        {
            _app.ShowDeveloperTools();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt and F10 arrive as SystemKey; marking them handled stops the window's default
            // handling of these keys.
            if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt || e.SystemKey == Key.F10)
            {
                e.Handled = true;
            }
        }
    }
}
