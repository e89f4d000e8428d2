/*
 * Runs a web page as a reusable subset picker window and carries the pick back to the App. The
 * constructor preloads the page synchronously and attaches a bridge whose methods the page's
 * script calls to write the picked names, subset and alias onto the window and to switch OK on or
 * off. Show sets the starting subset and alias and steers the loaded page to a new dimension path
 * by script. Closing only hides the window until the App shuts down, so one web view serves every
 * Show.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using EO.Base;
using EO.WebBrowser;
using NLog;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// COM visibility lets the page's script reach the public methods of this bridge by name.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SubsetEditorBrowserBridge : BrowserBridge
    {
        private SubsetEditor editor;

        public SubsetEditorBrowserBridge(App app, SubsetEditor editor, BrowserEventManager browserEventManager) : base(app, editor, browserEventManager)
        {
            this.editor = editor;
        }

        /// <summary>
        /// Deserializes the page's JSON array of members and keeps only each Name. An empty array
        /// disables OK and leaves the previous Elements list untouched, while a non-empty one
        /// replaces it with a new list.
        /// </summary>
        public void SelectedItems(string elements)
        {
            API.Member[] members = Newtonsoft.Json.JsonConvert.DeserializeObject<API.Member[]>(elements);
            this.editor.btnOK.IsEnabled = members.Length > 0;
            if (members.Length > 0)
            {
                this.editor.Elements = new List<String>();
                foreach (var m in members)
                {
                    this.editor.Elements.Add(m.Name);
                }
            }
        }

        public void SelectAlias(string alias)
        {
            // A null alias is stored as an empty string, so this method never leaves Alias null.
            if(String.IsNullOrEmpty(alias))
            {
                this.editor.Alias = "";
            }
            else
            {
                this.editor.Alias = alias;
            }
        }

        public void SelectSubset(string subset)
        {
            // The "---" entry counts as no subset, the same as null or empty.
            if (String.IsNullOrEmpty(subset) || subset == "---")
            {
                this.editor.Subset = "";
            }
            else
            {
                this.editor.Subset = subset;
            }
            // Any subset change discards the earlier pick and disables OK until SelectedItems
            // reports new members.
            this.editor.Elements = new List<String>();
            this.editor.btnOK.IsEnabled = false;
        }
    }

    public partial class SubsetEditor : System.Windows.Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        public string Cell { get; private set; }

        public string[] Arguments { get; private set; }
        public string Subset { get; internal set; }
        public List<String> Elements { get; internal set; }
        public String Alias { get; internal set; }

        public SubsetEditor(App app)
        {
            this._app = app;
            InitializeComponent();
            this.Icon = (ImageSource)_app.Icon;
            this.Closing += SubsetEditor_Closing;

            string url = String.Format("{0}/#/?is-desktop-window&no-navigation", _app.Settings.UrlInUse);
            var size = _app.DefaultSize();
            PreloadTask preloadTask = EO.WebBrowser.WebView.Preload((int)size[0], (int)size[1], url);
            // The handler is attached before waiting, so permission requests raised during the
            // preload are also answered.
            preloadTask.WebView.RequestPermissions += WebView_RequestPermissions;
            // Blocks the constructor until the preload finishes, so the view handed to webcontrol
            // is ready before the first Show.
            preloadTask.WaitOne();
            this.webcontrol.WebView = preloadTask.WebView;

            BrowserEventManager browserEventManager = new BrowserEventManager(app, webcontrol);
            this.webcontrol.WebView.ObjectForScripting = new SubsetEditorBrowserBridge(_app, this, browserEventManager);

            if (_app.Settings.ZoomFactor.HasValue)
            {
                if (_app.Settings.ZoomFactor.Value > 0)
                {
                    this.webcontrol.WebView.ZoomFactor = _app.Settings.ZoomFactor.Value;
                }
            }
        }

        /// <summary>
        /// Grants every permission request from the page without checking which one it is.
        /// </summary>
        private void WebView_RequestPermissions(object sender, EO.WebBrowser.RequestPermissionEventArgs e)
        {
            e.Allow();
        }

        private void SubsetEditor_Closing(object sender, CancelEventArgs e)
        {
            // Outside shutdown, the close is cancelled and the window hidden, which keeps the web
            // view for the next Show. On shutdown, the web view is disposed before its control.
            if (!_app.IsClosing)
            {
                e.Cancel = true;
                this.webcontrol.WebView.EvalScript("if(typeof arcFrameHide === \"function\") arcFrameHide();");
                this.Hide();
            }
            else
            {
                this.webcontrol.WebView.Dispose();
                this.webcontrol.Dispose();
            }
        }

        internal void Show(string cell, string[] arguments,
            string instance, string dimension, string hierarchy, string subset, string alias, string element)
        {
            try
            {
                this.Cell = cell;
                this.Arguments = arguments;
                this.Subset = subset;
                this.Alias = alias;

                var size = _app.DefaultSize();

                // DefaultSize is read with the height first and the width second.
                this.Height = size[0];
                this.Width = size[1];

                this.WindowState = System.Windows.WindowState.Normal;

                string url = String.Format("/#/dimension/{0}/{1}/{2}/subset/{3}?is-desktop-window&no-navigation&alias={4}", 
                    Helper.EncodeName(instance), Helper.EncodeName(dimension), Helper.EncodeName(hierarchy), Helper.EncodeName(subset), Helper.EncodeName(alias));

                // Both scripts check with typeof first, so a page lacking those functions ignores
                // the calls instead of failing.
                this.webcontrol.WebView.EvalScript("if(typeof arcNavigate === \"function\") arcNavigate(\"" + url + "\");");
                this.webcontrol.WebView.EvalScript("if(typeof arcClearSubsetSelections === \"function\") arcClearSubsetSelections();");
                this.Show();
            }
            catch (Exception ex)
            {
                // Any exception here is logged and reported in a message box rather than passed to
                // the caller.
                _logger.Error(ex, "Unable to open subset editor");
                MessageBox.Show("Unable to open subset editor", "Subset Editor", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Close only hides the window unless the App is closing, so Cell, Subset, Alias and
            // Elements are still readable when the event args are built below.
            this.Close();

            var args = new ElementSelectedEventArgs();
            args.Cell = this.Cell;
            args.Arguments = this.Arguments;
            args.Subset = this.Subset;
            args.Alias = this.Alias;
            args.Elements = this.Elements;

            this._app.OnElementSelected(args);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
