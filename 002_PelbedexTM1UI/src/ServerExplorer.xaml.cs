using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Pelbedex.TM1.API;
using Newtonsoft.Json;
using NLog;
using System.Timers;
using System.ComponentModel;
using Pelbedex.TM1;

namespace Pelbedex.TM1.UI
{
    public partial class ServerExplorer : Window
    {
        private static readonly object _lock = new object();
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        private IBrowserView _browserView;
        private Instance _instanceToLogin;
        private readonly System.Timers.Timer _loginDebounceTimer;
        private const int PreferencesPageLoadTimeoutMillisec = 10000;

        internal IBrowserView BrowserView => _browserView;

        public ServerExplorer(App app)
        {
            _app = app;
            InitializeComponent();

            Icon = _app.Icon;
            Title = _app.Title + " - Explorer";

            if (app.IsDesktop)
            {
                MenuSettings.Icon = fa.FontAwesome.ToControlImage(fa.FontAwesome.Load("fa-list-alt", 32));
                MenuLicenseManagement.Icon = fa.FontAwesome.ToControlImage(fa.FontAwesome.Load("fa-id-card-o", 32));
                MenuConsole.Icon = fa.FontAwesome.ToControlImage(fa.FontAwesome.Load("fa-window-maximize", 32));
                MenuAbout.Icon = fa.FontAwesome.ToControlImage(fa.FontAwesome.Load("fa-info", 32));
            }
            else
            {
                menuRow.Height = new GridLength(0);
            }

            this.WindowState = WindowState.Normal;
            this.Closing += ServerExplorer_Closing;

            // Adjust height. Max of 800
            double height = System.Windows.SystemParameters.PrimaryScreenHeight * 0.8;
            if (height > 800) 
                height = 800;
            this.Height = height;

            // Adjust width. Good default = 90% 
            double width = System.Windows.SystemParameters.PrimaryScreenWidth * 0.9;
            this.Width = width;

            // Build the WebView2 embedded view inside the host created at each instantiation
            try
            {
                var url = string.Format("{0}/#/?is-desktop", _app.Settings.UrlInUse);
                _browserView = _app.BrowserFactory.CreatePreloadedView(browserHost, url, true);

                if (_app.Settings.ZoomFactor.HasValue)
                {
                    if (_app.Settings.ZoomFactor.Value > 0) _browserView.ZoomFactor = _app.Settings.ZoomFactor.Value;
                }
            }
            catch (Exception exception) // WebView2 environment creation or navigation could not start; use a dynamically created view
            {
                _logger.Warn(exception, "Could not preload Server Explorer, creating it without preloading");
                _browserView = _app.BrowserFactory.CreateView(browserHost, true, false);
            }

            var browserEventManager = new BrowserEventManager(app, _browserView);
            _browserView.AttachBridge(new ServerExplorerBrowserBridge(app, this, browserEventManager));

            _loginDebounceTimer = new System.Timers.Timer(500);
            _loginDebounceTimer.AutoReset = false;
            _loginDebounceTimer.Elapsed += LoginDebounceTimer_Elapsed;
        }

        private void LoginDebounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Read once under the lock, so a LoginSoon meanwhile cannot pair one instance's name
            // with another's credentials.
            Instance instanceToLogin;
            lock (_lock)
            {
                _loginDebounceTimer.Stop();
                instanceToLogin = _instanceToLogin;
            }

            try
            {
                var authorizationHeader = instanceToLogin.AuthorizationHeader;

                if (!string.IsNullOrEmpty(authorizationHeader))
                {
                    // Trigger the login from the TM1 API. Map it to Slice
                    object result = _browserView.EvalScript(
                        "arcLogin('" + EscapeScriptString(instanceToLogin.Name) + "','" + authorizationHeader.Replace("'", "") + "')");
                    if (result != null && result is bool && (bool)result)
                    {
                        Dispatcher.BeginInvoke(
                                    new Action(() =>
                                    {
                                        try
                                        {
                                            // Show the ARC window
                                            Show();
                                            Activate();
                                        }
                                        catch (Exception exception) // the window could not be activated, it stays hidden
                                        {
                                            _logger.Error(exception, "Unable to show login page for instance {0}", instanceToLogin.Name);
                                        }
                                    }));
                    }
                }
            }
            catch (Exception exception) // the authorization header or the page could not be obtained, the window stays hidden
            {
                _logger.Error(exception, "Could not show login page for instance {0}", instanceToLogin?.Name);
            }
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted script string literal
        /// </summary>
        private static string EscapeScriptString(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        internal void LoginSoon(Instance instance)
        {
            lock (_lock)
            {
                _instanceToLogin = instance;

                if (_loginDebounceTimer.Enabled)
                {
                    _loginDebounceTimer.Stop();
                    _loginDebounceTimer.Start();
                }
                else
                {
                    _loginDebounceTimer.Start();
                }
            }
        }

        /// <summary>
        /// User is trying to close: Cancel the close and hide to save resources for faster loading
        /// unless we are in desktop mode
        /// </summary>
        private void ServerExplorer_Closing(object sender, CancelEventArgs e)
        {
            if (!_app.IsDesktop && !_app.IsClosing && !_app.IsReloading)
            {
                e.Cancel = true;
                this.Hide();
            }
            else if (!_app.IsReloading)
            {
                _browserView.DisposeWebView();
            }
        }

        /// <summary>
        /// Show the full Server Explorer with an url / path
        /// </summary>
        /// <param name="url">Url to be called to start the Angular interface</param>
        private void Show(string url)
        {
            _browserView.LoadUrl(url);

            // Show the ARC window and place it at foreground
            this.Show();
            this.Activate();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            _app.Dispose();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _browserView.EvalScript("arcCommand('about')");
            }
            catch (Exception exception) // the command could not be forwarded to ARC
            {
                _logger.Error(exception, "Unable to open about page");
            }
        }

        private void LicenseManagement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _browserView.EvalScript("arcCommand('licenseManagement')");
            }
            catch (Exception exception) // the command could not be forwarded to ARC
            {
                _logger.Error(exception, "Unable to open license management page");
            }
        }

        public void ReloadInstances()
        {
            try
            {
                _browserView.EvalScript("arcCommand('reloadInstances')");
            }
            catch (Exception exception) // the command could not be forwarded to ARC
            {
                _logger.Error(exception, "Unable to reload instances");
            }
        }

        /// <summary>
        /// Read user preferences from TM1 ARC local storage (hidden hosts name, hidden connections, server explorer group).
        /// The items are only read once the Server Explorer page has loaded, to avoid reading an empty local storage.
        /// </summary>
        /// <returns>User preferences</returns>
        public ArcUserPreferences GetUserPreferencesFromLocalStorage()
        {
            try
            {
                // Wait for the Server Explorer page to be loaded
                if (_browserView.WaitForPageLoad(PreferencesPageLoadTimeoutMillisec))
                {
                    string hiddenAdminHosts = _browserView.EvalScript("localStorage.getItem(\"ngStorage-hiddenAdminHosts\")") as string;
                    string hiddenConnections = _browserView.EvalScript("localStorage.getItem(\"ngStorage-hiddenConnections\")") as string;
                    string serverGroupName = _browserView.EvalScript("localStorage.getItem(\"ngStorage-serverGroupName\")") as string;
                    return ParseUserPreferences(hiddenAdminHosts, hiddenConnections, serverGroupName);
                }
                else
                {
                    _logger.Warn("Server Explorer page not loaded after {0}ms; user preferences (hidden hosts/connections, server group) are not available yet", PreferencesPageLoadTimeoutMillisec);
                }

                // Display none connections by default
                // to avoid creating more connection in TM1.
                // The state "none" is equivalent to an empty list in this case.
                return new ArcUserPreferences();
            }
            catch (Exception exception) // user preferences could not be read, the view shows them disabled
            {
                _logger.Warn(exception, "Could not read user preferences from Server Explorer local storage");
                return new ArcUserPreferences();
            }
        }

        /// <summary>
        /// Parse user preferences from the Server Explorer local storage items (JSON encoded by the Angular application)
        /// </summary>
        /// <param name="hiddenAdminHosts">ngStorage-hiddenAdminHosts item value</param>
        /// <param name="hiddenConnections">ngStorage-hiddenConnections item value</param>
        /// <param name="serverGroupName">ngStorage-serverGroupName item value</param>
        /// <returns>User preferences</returns>
        internal static ArcUserPreferences ParseUserPreferences(string hiddenAdminHosts, string hiddenConnections, string serverGroupName)
        {
            ArcUserPreferences userPreferences = new ArcUserPreferences();

            if (hiddenAdminHosts != null)
            {
                userPreferences.HiddenAdminHosts = JsonConvert.DeserializeObject<Dictionary<string, bool>>(hiddenAdminHosts);
            }

            if (hiddenConnections != null)
            {
                userPreferences.HiddenConnections = JsonConvert.DeserializeObject<Dictionary<string, bool>>(hiddenConnections);
            }

            if (serverGroupName != null)
            {
                userPreferences.ServerGroupName = serverGroupName.Trim('"');
            }

            return userPreferences;
        }

        public void Preferences_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _browserView.EvalScript("arcCommand('settings')");
            }
            catch (Exception exception) // the command could not be forwarded to ARC
            {
                _logger.Error(exception, "Could not open user preferences");
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsDialogResult result = _app.ShowSettings();

                //reload last form
                if (result.OK.GetValueOrDefault() && result.ConnectionSettingsChanged)
                {
                    //Need to refresh the full App
                    Process.Start(System.Windows.Application.ResourceAssembly.Location);
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception exception) // settings are not reloaded
            {
                _logger.Error(exception, "Settings window failed");
            }
        }

        private void Console_Click(object sender, RoutedEventArgs e)
        {
            _app.ShowDeveloperTools();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Squelch the F10 and ALT system keys, which put focus into the menu.
            if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt || e.SystemKey == Key.F10)
                e.Handled = true;
        }
    }
}
