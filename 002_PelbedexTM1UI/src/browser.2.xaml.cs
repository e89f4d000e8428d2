using System;
using System.ComponentModel;
using NLog;
using System.Windows;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Browser window.
    /// </summary>
    public partial class Browser : Window
    {
        #region Private variables

        private static ILogger _logger = LogManager.GetCurrentClassLogger();        
        private App _app;

        /// <summary>
        /// Is the browser a standalone window? I.e. SSO or external URL
        /// </summary>
        public bool IsStandalone { get; set; } = false;

        #endregion

        /// <summary>
        /// Constructor for a web browser.
        /// </summary>
        /// <param name="app">App object.</param>
        public Browser(App app)
        {
            _app = app;
            InitializeComponent();

            Title = _app.Title;
            Icon = _app.Icon;            
            
            Closing += Browser_Closing;

            BrowserEventManager browserEventManager = new BrowserEventManager(app, webcontrol);
            // The page's script calls the public methods of BrowserBridge through this object.
            browser.ObjectForScripting = new BrowserBridge(app, this, browserEventManager);
            browser.LoadCompleted += Browser_LoadCompleted;
            // A close request from the page closes this host window.
            browser.Closing += Browser_ClosingWindow;
        }

        private void Browser_ClosingWindow(object sender, CancelEventArgs e)
        {
            Close();
        }

        private void Browser_LoadCompleted(object sender, EO.WebBrowser.LoadCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Url))
            {
                _logger.Debug("Browser_LoadCompleted. e url:" + e.Url);
                _logger.Debug("Browser_LoadCompleted. UrlInUse:" + _app.Settings.UrlInUse);
                // Reaching a URL that starts with UrlInUse followed by /auth/token marks the end
                // of single sign-on.
                if (e.Url.StartsWith(_app.Settings.UrlInUse + "/auth/token"))
                {
                    _logger.Debug("Browser_LoadCompleted. Preparing dispatcher for sso complete call");
                    // BeginInvoke queues SSOComplete, so it runs after this handler and the Close
                    // below have returned.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _logger.Debug("Browser_LoadCompleted. Executing SSOComplete");
                            _app.SSOComplete();
                        }));

                    _logger.Debug("Browser_LoadCompleted. Closing browser.");
                    this.Close();
                }
            }
        }


        /// <summary>
        /// Window is Closing, all disposal done in responce to default windows behaviuor of X button
        /// </summary>
        private void Browser_Closing(object sender, CancelEventArgs e)
        {
            // Close the Browser
            webcontrol.WebView.Dispose();
            // The WebView is disposed first, then its host control; the close is never cancelled
            // here.
            webcontrol.Dispose();
        }

        /// <summary>
        /// Show the browser window.
        /// </summary>
        /// <param name="url">URL to load.</param>
        internal void Show(string url)
        {
            // Load url
            if (!url.Contains("is-desktop-window"))
            {
                // The marker is added once: "page" becomes "page?is-desktop-window", and
                // "page?a=1" becomes "page?a=1&is-desktop-window".
                if (url.Contains("?"))
                    url = url + "&is-desktop-window";
                else
                    url = url + "?is-desktop-window";
            }
            browser.LoadUrl(url);

            // DefaultSize returns the height at index 0 and the width at index 1.
            double[] size = _app.DefaultSize();
            Height = size[0];
            Width = size[1];
            WindowState = WindowState.Normal;

            // Calls the base Window.Show, not this overload.
            Show();
        }
    }

    /// <summary>
    /// To be public visible for JS it must be the type of a var of a public class!
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BrowserBridge
    {
        #region Private variables

        private static ILogger _logger = LogManager.GetCurrentClassLogger();  
        private App _app;
        private Window _window;
        private BrowserEventManager _browserEventManager;

        #endregion

        /// <summary>
        /// Bridge constructor.
        /// </summary>
        /// <param name="app">App object.</param>
        public BrowserBridge(App app, Window window, BrowserEventManager browserEventManager)
        {
            _app = app;
            _window = window;
            _browserEventManager = browserEventManager;
        }

        /// <summary>
        /// Return the locale override from the settings, or the current culture.
        /// </summary>
        public string GetExcelCulture()
        {
            // An empty or null override falls back to the current culture name, such as en-GB.
            if (string.IsNullOrEmpty(_app.Settings.LocaleOverride))
                return System.Globalization.CultureInfo.CurrentCulture.Name;
            else
                return _app.Settings.LocaleOverride;
        }

        /// <summary>
        /// Set the window title
        /// </summary>
        /// <param name="title">Title.</param>
        public void SetTitle(string title)
        {
            // An empty or null title restores the application title.
            if (string.IsNullOrEmpty(title))
                _window.Title = _app.Title;
            else
                _window.Title = title;
        }

        /// <summary>
        /// Open a URL in a new window.
        /// </summary>
        /// <param name="url">URL to open.</param>
        public void NewWindow(string url)
        {
            _app.ShowBrowser(_app.Title, url);
        }

        /// <summary>
        /// Create a context menu for later.
        /// </summary>
        /// <param name="url">Context menu name.</param>
        /// <param name="menuItemsJSON">Context menu items.</param>
        public void AddContextMenu(string url, string menuItemsJSON)
        {
            try
            {
                // A parse error is logged, not thrown. A null or empty array leaves any stored
                // menu for this key as it is; otherwise the stored menu is replaced.
                JavaScriptMenu[] menus = Newtonsoft.Json.JsonConvert.DeserializeObject<JavaScriptMenu[]>(menuItemsJSON);
                if (menus != null && menus.Length > 0)
                    _browserEventManager.ContextMenus[url] = menus;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to parse new context menu: {0}", url);
            }
        }

        /// <summary>
        /// Show the given menu at the cursor.
        /// </summary>
        /// <param name="menuItemsJSON">Menu items to show.</param>
        public void ShowContextMenu(string menuItemsJSON)
        {
            // The previous menu is always cleared, even when the new JSON holds no items or fails
            // to parse.
            _browserEventManager.MenuClear();

            // Unlike AddContextMenu, a JSON error here is not caught.
            JavaScriptMenu[] menus = Newtonsoft.Json.JsonConvert.DeserializeObject<JavaScriptMenu[]>(menuItemsJSON);
            if (menus != null && menus.Length > 0)
            {
                foreach (JavaScriptMenu menu in menus)
                {
                    // A Text of "-" becomes a separator. Only one level of Children is built;
                    // deeper levels are not read.
                    if (menu.Text == "-")
                        _browserEventManager.MenuSeparator();
                    else
                    {
                        var wpfMenu = _browserEventManager.MenuNew(menu.Text, menu.ID, menu.Icon, menu.Disabled);

                        //Is it a parent?
                        if (menu.Children != null && menu.Children.Length > 0)
                        {

                            foreach (JavaScriptMenu childMenu in menu.Children)
                            {
                                if (childMenu.Text == "-")
                                    _browserEventManager.MenuSeparator(wpfMenu);
                                else
                                    _browserEventManager.MenuNew(wpfMenu, childMenu.Text, childMenu.ID, childMenu.Icon, childMenu.Disabled);
                            }
                        }
                    }
                }

                // Set only when the array held at least one entry.
                _browserEventManager.MenuIsOpen = true;
            }
        }

        
        /// <summary>
        /// SSO Window
        /// </summary>
        /// <param name="url"></param>
        public void SSO(string url)
        {
            // Each call opens a new standalone window; its load handler closes it once the token
            // URL is reached.
            var browser = new Browser(_app);
            browser.IsStandalone = true;
            browser.Show(url);
        }

    }

    /// <summary>
    /// Menu returned from the Javascript 
    /// </summary>
    public class JavaScriptMenu
    {
        public string ID { get; set; }
        public string Text { get; set; }
        public string Icon { get; set; }
        public bool Disabled { get; set; }
        public JavaScriptMenu[] Children { get; set; }
    }

    /// <summary>
    /// Context menu options when right click menu used
    /// </summary>
    public class ContextMenuOptions
    {
        public ServerCommands Command { get; set; }
        public string ID { get; set; }
        public string Data { get; set; }        

    }

}
