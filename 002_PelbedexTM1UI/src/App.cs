/*
 * Starts and owns the add-in's windows. The add-in creates one App on its UI thread and calls it
 * through IApp, possibly from its own threads: every member that touches a window runs on the
 * App's dispatcher. The App loads and saves desktop.settings.yml in AppDataPath (beside the
 * overrides files); in remote-only mode a load without a valid remote Arc URL throws
 * RemoteArcUrlMissingException. It keeps one Server Explorer, one Subset Editor and one pooled
 * SSO window, and raises the browser views' events to the add-in. While ReloadBrowsers runs the
 * windows skip disposing their views, so the App disposes them; while Dispose runs the windows
 * really close.
 */
using NLog;
using Pelbedex.TM1.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Settings are read only through LoadSettings, which hands them to Use; Use fills UrlInUse,
    /// and the browser factory reads that through a lambda each time it needs the URL. The Server
    /// Explorer and Subset Editor are built on first use and kept in fields. The Server Explorer
    /// and each browser window clear their own entries when they close. Calls from other threads
    /// run synchronously on the dispatcher, so a caller gets a return value or an exception only
    /// after the window work is done. ReloadBrowsers and Dispose set IsReloading and IsClosing
    /// around their closing loops and reset them in finally blocks.
    /// </summary>
    public class App : IApp
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private const string SettingsFileName = "desktop.settings.yml";

        /// <summary>
        /// Captured from the constructing thread; every OnDispatcher call is marshalled to this
        /// dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private Splash _splash;
        private ServerExplorer _serverExplorer;
        private SubsetEditor _subsetEditor;
        private Browser _ssoWindow;
        /// <summary>
        /// Each browser removes itself from this list in its Closed handler, so loops that close
        /// browsers iterate over a copy.
        /// </summary>
        private readonly List<Browser> _browsers = new List<Browser>();

        public App(string appDataPath, string title, ImageSource icon, string version, string aboutUrl, bool isDesktop, bool isRemoteOnly)
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            AppDataPath = appDataPath;
            Title = title;
            Icon = icon;
            Version = version;
            AboutURL = aboutUrl;
            IsDesktop = isDesktop;
            IsRemoteOnly = isRemoteOnly;
            // The lambda reads Settings when it is called, not now, so the factory always sees the
            // URL of the latest Use; before any load it gives null.
            BrowserFactory = new WebView2BrowserHostFactory(AppDataPath, () => Settings?.UrlInUse);
        }

        public Pelbedex.TM1.Settings Settings { get; private set; }
        public string Title { get; private set; }
        public ImageSource Icon { get; private set; }
        public string Version { get; private set; }
        public string AboutURL { get; private set; }
        public bool IsDesktop { get; private set; }
        public bool IsRemoteOnly { get; private set; }
        public string AppDataPath { get; private set; }
        public bool IsClosing { get; private set; }
        public bool IsReloading { get; private set; }
        public IBrowserHostFactory BrowserFactory { get; private set; }

        private string SettingsPath => Path.Combine(AppDataPath, SettingsFileName);

        public event NewWindowEventHandler NewWindow;
        public event DownloadCompleteEventHandler DownloadComplete;
        public event RequestCompleteEventHandler RequestComplete;
        public event ElementSelectedEventHandler ElementSelected;
        public event ServersReloadedEventHandler ServersReloaded;

        /// <summary>
        /// Height first, then width: the browser window's own size, kept inside the screen.
        /// </summary>
        public double[] DefaultSize()
        {
            // On a 1920x1080 screen this gives 768 high (90% is 972) and 1024 wide (90% is 1728);
            // on a 1366x720 screen the height drops to 648.
            return new[] { Math.Min(768, SystemParameters.PrimaryScreenHeight * 0.9), Math.Min(1024, SystemParameters.PrimaryScreenWidth * 0.9) };
        }

        public void ShowSplash()
        {
            OnDispatcher(() =>
            {
                _splash = new Splash(this, true, null);
                _splash.Show();
            });
        }

        public void CloseSplash()
        {
            OnDispatcher(() =>
            {
                _splash?.Close();
                _splash = null;
            });
        }

        public void ShowAbout(LicenseInfo license)
        {
            OnDispatcher(() => new Splash(this, false, license).ShowDialog());
        }

        public Pelbedex.TM1.Settings Load(bool isSettingsReload)
        {
            var settings = LoadSettings();
            // Only a reload pushes the new settings into Instances; a first load only reads them.
            if (isSettingsReload)
            {
                Instances.UpdateSettings(settings);
            }
            return settings;
        }

        public Pelbedex.TM1.Settings LoadSettings()
        {
            var settings = Pelbedex.TM1.Settings.Open(SettingsPath);
            settings.ApplyLogLevel();
            if (IsRemoteOnly)
            {
                settings.ApplyRemoteOnly();
                // The check runs after ApplyRemoteOnly, so it tests the URL that remote-only mode
                // leaves in place.
                if (!Pelbedex.TM1.Settings.IsValidArcUrl(settings.Url))
                {
                    // The throw comes before Use, so Settings and UrlInUse keep their previous
                    // values.
                    throw new RemoteArcUrlMissingException("Remote-only mode needs a remote Arc URL in the settings.");
                }
            }
            Use(settings);
            return settings;
        }

        public void SaveSettings(Pelbedex.TM1.Settings settings)
        {
            // If the write fails, the exception leaves before Use, and the in-memory Settings stay
            // unchanged.
            settings.Save(SettingsPath);
            Use(settings);
        }

        // The Arc URL the windows open: the remote one, or the local Arc on its port (7070 when
        // none is set).
        private void Use(Pelbedex.TM1.Settings settings)
        {
            settings.UrlInUse = settings.IsRemoteUrl ? settings.Url : "http://localhost:" + (settings.LocalPortNo > 0 ? settings.LocalPortNo : Pelbedex.TM1.Settings.DefaultLocalPortNo);
            Settings = settings;
        }

        public void ShowDeveloperTools()
        {
            OnDispatcher(() => GetServerExplorer().BrowserView.OpenDevTools());
        }

        public Window ShowServerExplorer(bool dialog)
        {
            return OnDispatcher(() =>
            {
                var explorer = GetServerExplorer();
                if (dialog)
                {
                    explorer.ShowDialog();
                }
                else
                {
                    explorer.Show();
                    explorer.Activate();
                }
                return (Window)explorer;
            });
        }

        private ServerExplorer GetServerExplorer()
        {
            if (_serverExplorer == null)
            {
                _serverExplorer = new ServerExplorer(this);
                // Clearing the field on close makes the next call build a fresh explorer instead
                // of reusing a closed window.
                _serverExplorer.Closed += (sender, e) => _serverExplorer = null;
            }
            return _serverExplorer;
        }

        /// <summary>
        /// Closes every browser window, disposes their views, and opens again the ones that were
        /// showing.
        /// </summary>
        public void ReloadBrowsers()
        {
            OnDispatcher(() =>
            {
                IsReloading = true;
                try
                {
                    // Visibility, titles and URLs are captured first, because closing a browser
                    // removes it from _browsers.
                    var explorerShown = _serverExplorer != null && _serverExplorer.IsVisible;
                    var browsers = _browsers.Select(x => new { x.Title, x.BrowserView.Url }).ToList();
                    var views = new List<IBrowserView>();

                    if (_serverExplorer != null)
                    {
                        views.Add(_serverExplorer.BrowserView);
                        _serverExplorer.Close();
                        _serverExplorer = null;
                    }
                    if (_subsetEditor != null)
                    {
                        views.Add(_subsetEditor.BrowserView);
                        _subsetEditor.Close();
                        _subsetEditor = null;
                    }
                    if (_ssoWindow != null)
                    {
                        views.Add(_ssoWindow.BrowserView);
                        _ssoWindow.Close();
                        _ssoWindow = null;
                    }
                    // The copy is needed because each Close runs the Closed handler, which removes
                    // the browser from _browsers during the loop.
                    foreach (var browser in _browsers.ToList())
                    {
                        views.Add(browser.BrowserView);
                        browser.Close();
                    }
                    // Views are disposed only after every window has closed, since the windows
                    // skip disposing them while IsReloading is set.
                    foreach (var view in views)
                    {
                        view.DisposeWebView();
                    }

                    // Running on the dispatcher already, these calls execute inline, so the new
                    // windows exist before IsReloading is cleared.
                    if (explorerShown)
                    {
                        ShowServerExplorer(false);
                    }
                    foreach (var browser in browsers)
                    {
                        ShowBrowser(browser.Title, browser.Url);
                    }
                }
                finally
                {
                    // The flag is reset even if a Close or dispose throws, so later closes dispose
                    // their views again.
                    IsReloading = false;
                }
            });
        }

        public void Login(Instance instance)
        {
            OnDispatcher(() => GetServerExplorer().LoginSoon(instance));
        }

        public void ShowSubsetEditor(string cell, string[] arguments, string instance, string dimension, string hierarchy, string subset, string alias, string element)
        {
            OnDispatcher(() =>
            {
                // Once created, the editor is reused; only ReloadBrowsers and Dispose clear this
                // field.
                if (_subsetEditor == null)
                {
                    _subsetEditor = new SubsetEditor(this);
                }
                _subsetEditor.Show(cell, arguments, instance, dimension, hierarchy, subset, alias, element);
            });
        }

        public void ShowBrowser(string title, string url)
        {
            OnDispatcher(() =>
            {
                var browser = new Browser(this);
                browser.Title = title;
                // Removal on close keeps _browsers limited to open windows, which ReloadBrowsers
                // and SSOComplete rely on.
                browser.Closed += (sender, e) => _browsers.Remove(browser);
                _browsers.Add(browser);
                browser.Show(url);
            });
        }

        /// <summary>
        /// One pooled window serves every single sign-on.
        /// </summary>
        public void ShowSSOWindow(string url)
        {
            OnDispatcher(() =>
            {
                // The SSO window is created once and reused; later calls only navigate it to the
                // new URL.
                if (_ssoWindow == null)
                {
                    _ssoWindow = new Browser(this, true);
                }
                // Both diagnostics run on thread-pool tasks, so they do not delay showing the
                // window.
                SSODiagnostics.LogWindowsIdentity();
                SSODiagnostics.LogSystemProxy(url);
                _ssoWindow.Show(url);
            });
        }

        /// <summary>
        /// Single sign-on has ended: the other views reload to pick up the new session.
        /// </summary>
        public void SSOComplete()
        {
            OnDispatcher(() =>
            {
                // The SSO window itself is not reloaded; only the views that use the session are.
                _serverExplorer?.BrowserView.Reload();
                _subsetEditor?.BrowserView.Reload();
                foreach (var browser in _browsers)
                {
                    browser.BrowserView.Reload();
                }
            });
        }

        public SettingsDialogResult ShowSettings()
        {
            return OnDispatcher(() =>
            {
                var window = new Settings(this, SettingsPath);
                var ok = window.ShowDialog();
                // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or
                // null) skips the reload.
                if (ok == true)
                {
                    Load(true);
                    if (window.ForceReload)
                    {
                        ReloadBrowsers();
                    }
                }
                // ConnectionSettingsChanged is reported even when the dialog was cancelled.
                return new SettingsDialogResult { OK = ok, ConnectionSettingsChanged = window.ConnectionSettingsChanged };
            });
        }

        public void ReloadInstances()
        {
            // The event is raised on the caller's thread after the explorer reload finishes;
            // fetching the preferences marshals again as needed.
            OnDispatcher(() => GetServerExplorer().ReloadInstances());
            ServersReloaded?.Invoke(this, new ServersReloadedEventArgs { UserPref = GetUserPreferencesFromLocalStorage() });
        }

        /// <summary>
        /// Builds the TM1 Authorization value from what the sign-in form gave: a CAM passport, a
        /// CAM namespace with user and password, or plain user and password.
        /// </summary>
        public void SliceLogin(string serverGroup, string serverName, string userName, string password, string loginMode, string camNamespace, string camPassport)
        {
            string authorization;
            if (!string.IsNullOrEmpty(camPassport))
            {
                // A passport wins over a namespace, and a namespace wins over plain credentials;
                // for example user u, password p and namespace n encode the text u:p:n.
                authorization = "CAMPassport " + camPassport;
            }
            else if (!string.IsNullOrEmpty(camNamespace))
            {
                authorization = "CAMNamespace " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password + ":" + camNamespace));
            }
            else
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            }

            // Only server, group and mode are logged, never the password or the built header.
            _logger.Info("Login to {0} (group {1}, mode {2})", serverName, serverGroup, loginMode);
            var instance = Instances.Current[serverName];
            // The login runs on the thread pool and is not awaited, so this method returns at
            // once; a failure only produces a log line.
            Task.Run(() => instance.Login(authorization)).ContinueWith(
                t => _logger.Error(t.Exception, "Login to {0} failed", serverName),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public ArcUserPreferences GetUserPreferencesFromLocalStorage()
        {
            // Only fetching the explorer is marshalled; the preference read itself then runs on
            // the caller's thread.
            return OnDispatcher(() => GetServerExplorer()).GetUserPreferencesFromLocalStorage();
        }

        public List<Cookie> GetArcCookies(string arcUrl)
        {
            string notReadyReason;
            var cookies = OnDispatcher(() => GetServerExplorer()).BrowserView.TryReadCookies(arcUrl, out notReadyReason);
            // A null result means the cookies could not be read; the reason is logged and null
            // goes back to the caller.
            if (cookies == null)
            {
                _logger.Warn("Could not read the Arc cookies for {0}: {1}", arcUrl, notReadyReason);
            }
            return cookies;
        }

        public void OnElementSelected(ElementSelectedEventArgs e)
        {
            ElementSelected?.Invoke(this, e);
        }

        internal void OnNewWindow(NewWindowEventArgs e)
        {
            NewWindow?.Invoke(this, e);
        }

        internal void OnDownloadComplete(DownloadCompleteEventArgs e)
        {
            DownloadComplete?.Invoke(this, e);
        }

        internal void OnRequestComplete(RequestCompleteEventArgs e)
        {
            RequestComplete?.Invoke(this, e);
        }

        /// <summary>
        /// Closes every window; while this runs the windows close for real and dispose their views.
        /// </summary>
        public void Dispose()
        {
            OnDispatcher(() =>
            {
                // While this is set the windows close for real instead of staying alive, and they
                // dispose their views.
                IsClosing = true;
                try
                {
                    _splash?.Close();
                    _ssoWindow?.Close();
                    _subsetEditor?.Close();
                    // A copy again, as each Close removes the browser from _browsers.
                    foreach (var browser in _browsers.ToList())
                    {
                        browser.Close();
                    }
                    _serverExplorer?.Close();
                    // The fields are cleared after all closes so a later call builds new windows
                    // instead of touching closed ones.
                    _splash = null;
                    _ssoWindow = null;
                    _subsetEditor = null;
                    _serverExplorer = null;
                }
                finally
                {
                    IsClosing = false;
                }
            });
        }

        private void OnDispatcher(Action action)
        {
            // On the dispatcher thread the action runs inline; otherwise Invoke blocks the caller
            // until it finishes and passes its exception back.
            if (_dispatcher.CheckAccess()) action();
            else _dispatcher.Invoke(action);
        }

        private T OnDispatcher<T>(Func<T> func)
        {
            return _dispatcher.CheckAccess() ? func() : _dispatcher.Invoke(func);
        }
    }
}
