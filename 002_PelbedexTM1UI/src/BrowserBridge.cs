/*
 * Exposes a few host calls that page scripts can make: reading the locale, changing the main
 * window's title, opening another browser window, starting the SSO popup, and registering or
 * showing context menus. The App, Window and BrowserEventManager passed to the constructor are the
 * only state, and every call acts through them. Context-menu JSON takes two paths. AddContextMenu
 * stores parsed menus under a URL in the event manager for later use. ShowContextMenu rebuilds the
 * live menu at once with MenuClear, MenuNew and MenuSeparator, then sets MenuIsOpen.
 */
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// AutoDual with ComVisible publishes the public methods through a COM dual interface, which is
    /// how they become callable from outside .NET.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BrowserBridge
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        private Window _window;
        private BrowserEventManager _browserEventManager;

        public BrowserBridge(App app, Window window, BrowserEventManager browserEventManager)
        {
            _app = app;
            _window = window;
            _browserEventManager = browserEventManager;
        }

        /// <summary>
        /// Gets the current culture in the format language-countryCode
        /// </summary>
        /// <returns>Current culture</returns>
        public string GetExcelCulture()
        {
            // A non-empty LocaleOverride always wins. For example, an override of "de-DE" is
            // returned even on an "en-US" system. Otherwise the name of the calling thread's
            // CurrentCulture is returned.
            if (string.IsNullOrEmpty(_app.Settings.LocaleOverride))
            {
                return CultureInfo.CurrentCulture.Name;
            }
            else
            {
                return _app.Settings.LocaleOverride;
            }
        }

        /// <summary>
        /// Set the title to the main window
        /// </summary>
        /// <param name="title"></param>
        public void SetTitle(string title)
        {
            // A null or empty title restores the application title instead of blanking the window
            // caption.
            if (string.IsNullOrEmpty(title))
                _window.Title = _app.Title;
            else
                _window.Title = title;
        }

        /// <summary>
        /// Opens a new browser window
        /// </summary>
        /// <param name="url"></param>
        public void NewWindow(string url)
        {
            // The new window always gets the application title. Only the URL comes from the
            // caller.
            _app.ShowBrowser(_app.Title, url);
        }

        /// <summary>
        /// Register a context menu for a given URL
        /// </summary>
        /// <param name="url"></param>
        /// <param name="menuItemsJSON"></param>
        public void AddContextMenu(string url, string menuItemsJSON)
        {
            // Parse failures are logged and swallowed, so a bad payload leaves any earlier menus
            // stored for this URL in place.
            try
            {
                JavaScriptMenu[] menus = JsonConvert.DeserializeObject<JavaScriptMenu[]>(menuItemsJSON);
                // A null or empty array stores nothing, so it cannot clear an existing
                // registration.
                if (menus != null && menus.Length > 0)
                {
                    _browserEventManager.ContextMenus[url] = menus;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not parse the context menu for {0}", url);
            }
        }

        /// <summary>
        /// Shows the context menu on the main window
        /// </summary>
        /// <param name="menuItemsJSON"></param>
        public void ShowContextMenu(string menuItemsJSON)
        {
            // The menu is cleared before parsing. Unlike AddContextMenu, there is no try/catch
            // here, so malformed JSON throws to the caller and leaves the menu empty. A null or
            // empty array also leaves it empty and does not set MenuIsOpen.
            _browserEventManager.MenuClear();
            JavaScriptMenu[] menus = JsonConvert.DeserializeObject<JavaScriptMenu[]>(menuItemsJSON);
            if (menus != null && menus.Length > 0)
            {
                foreach (JavaScriptMenu topLevel in menus)
                {
                    // Only Text is checked. An item whose text is "-" becomes a separator, and its
                    // other fields are ignored.
                    if (topLevel.Text == "-")
                    {
                        _browserEventManager.MenuSeparator();
                    }
                    else
                    {
                        MenuItem root = _browserEventManager.MenuNew(topLevel.Text, topLevel.ID, topLevel.Icon, topLevel.Disabled);
                        // Only one level of nesting is built. Children of a child item are never
                        // read.
                        if (topLevel.Children != null && topLevel.Children.Length > 0)
                        {
                            foreach (JavaScriptMenu child in topLevel.Children)
                            {
                                if (child.Text == "-")
                                {
                                    _browserEventManager.MenuSeparator(root);
                                }
                                else
                                {
                                    _browserEventManager.MenuNew(root, child.Text, child.ID, child.Icon, child.Disabled);
                                }
                            }
                        }
                    }
                }
                // This is reached only when the payload held at least one item, separators
                // included.
                _browserEventManager.MenuIsOpen = true;
            }
        }

        /// <summary>
        /// Entry point for SSO login.
        /// Opens the popup window that does the SSO authentication.
        /// </summary>
        /// <param name="url">The uniform resource locator</param>
        public void SSO(string url)
        {
            // Only the logged copy goes through SSODiagnostics.RedactUrl. ShowSSOWindow receives
            // the unchanged URL.
            _logger.Info("SSO: opening popup browser for {0}", SSODiagnostics.RedactUrl(url));
            _app.ShowSSOWindow(url);
        }
    }
}
