/*
 * Joins one browser view to the App. It builds the WPF context menu on the view's host element:
 * the page either fills and opens it at once through the bridge, or registers menus per URL in
 * ContextMenus, which a right-click then shows for the view's current URL. A chosen item's id goes
 * back to the page through arcCommand. The view's new-window, download and response events are
 * relayed to the App's NewWindow, DownloadComplete and RequestComplete events.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    public class BrowserEventManager
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly App _app;
        private readonly IBrowserView _view;
        private readonly ContextMenu _menu = new ContextMenu();
        // True while the open menu is the one the page built through ShowContextMenu.
        private bool _menuFromPage;

        /// <summary>
        /// Menus registered by the page, keyed by the page URL they belong to.
        /// </summary>
        public Dictionary<string, JavaScriptMenu[]> ContextMenus { get; } = new Dictionary<string, JavaScriptMenu[]>();

        public BrowserEventManager(App app, IBrowserView view)
        {
            _app = app;
            _view = view;

            _menu.Opened += Menu_Opened;
            _menu.Closed += (sender, e) => _menuFromPage = false;
            _view.HostElement.ContextMenu = _menu;

            _view.NewWindowRequested += (sender, e) => _app.OnNewWindow(new NewWindowEventArgs { TargetUrl = e.TargetUrl });
            _view.DownloadCompleted += (sender, e) => _app.OnDownloadComplete(new DownloadCompleteEventArgs { Path = e.FullPath });
            _view.ResponseReceived += (sender, e) => _app.OnRequestComplete(new RequestCompleteEventArgs { Request = e.Request, Response = e.Response });
        }

        public bool MenuIsOpen
        {
            get { return _menu.IsOpen; }
            set
            {
                _menuFromPage = value;
                _menu.PlacementTarget = _view.HostElement;
                _menu.IsOpen = value;
            }
        }

        public void MenuClear()
        {
            _menu.Items.Clear();
        }

        public void MenuSeparator()
        {
            _menu.Items.Add(new Separator());
        }

        public void MenuSeparator(MenuItem parent)
        {
            parent.Items.Add(new Separator());
        }

        public MenuItem MenuNew(string text, string id, string icon, bool disabled)
        {
            var item = NewItem(text, id, icon, disabled);
            _menu.Items.Add(item);
            return item;
        }

        public MenuItem MenuNew(MenuItem parent, string text, string id, string icon, bool disabled)
        {
            var item = NewItem(text, id, icon, disabled);
            parent.Items.Add(item);
            return item;
        }

        private MenuItem NewItem(string text, string id, string icon, bool disabled)
        {
            var item = new MenuItem { Header = text, IsEnabled = !disabled };
            if (!string.IsNullOrEmpty(icon))
            {
                try
                {
                    item.Icon = fa.FontAwesome.ToControlImage(fa.FontAwesome.Load(icon, 16));
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "No icon {0} for context menu item {1}", icon, text);
                }
            }
            if (!string.IsNullOrEmpty(id))
            {
                item.Click += (sender, e) => _view.EvalScript("arcCommand(" + JsonConvert.SerializeObject(id) + ")");
            }
            return item;
        }

        /// <summary>
        /// A right-click opens the menu without the page: it then shows the menu registered for
        /// the view's URL, or closes again when there is none.
        /// </summary>
        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            if (_menuFromPage)
            {
                return;
            }

            JavaScriptMenu[] menus;
            if (!ContextMenus.TryGetValue(_view.Url, out menus))
            {
                _menu.IsOpen = false;
                return;
            }

            MenuClear();
            foreach (var topLevel in menus)
            {
                if (topLevel.Text == "-")
                {
                    MenuSeparator();
                    continue;
                }
                var root = MenuNew(topLevel.Text, topLevel.ID, topLevel.Icon, topLevel.Disabled);
                foreach (var child in topLevel.Children ?? new JavaScriptMenu[0])
                {
                    if (child.Text == "-") MenuSeparator(root);
                    else MenuNew(root, child.Text, child.ID, child.Icon, child.Disabled);
                }
            }
        }
    }
}
