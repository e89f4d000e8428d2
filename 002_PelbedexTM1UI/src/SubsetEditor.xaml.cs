/*
 * Runs a subset picker as a reusable window. SubsetEditor hosts a web view whose page calls back
 * into SubsetEditorBrowserBridge, and the bridge writes the picked items, subset and alias onto
 * the editor and turns its OK button on or off. Show sets the starting values and then either
 * loads the page or moves to the new path inside it. OK hands the collected state to the App.
 * Closing only hides the window, so the same view is reused until the application shuts down.
 */
using Newtonsoft.Json;
using Pelbedex.TM1.Helpers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// These COM attributes expose the public methods as a dual interface, so the page's script can
    /// call SelectedItems, SelectAlias and SelectSubset by name.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SubsetEditorBrowserBridge : BrowserBridge
    {
        private SubsetEditor editor;

        public SubsetEditorBrowserBridge(App app, SubsetEditor editor, BrowserEventManager browserEventManager) : base(app, editor, browserEventManager)
        {
            this.editor = editor;
        }

        /// <summary>
        /// Receives a JSON array of members from the page and keeps only each Name. A non-empty
        /// array replaces Elements with a fresh list and enables OK, while an empty array disables
        /// OK and leaves the previous list as it was.
        /// </summary>
        public void SelectedItems(string elements)
        {
            API.Member[] values = JsonConvert.DeserializeObject<API.Member[]>(elements);
            this.editor.btnOK.IsEnabled = (values.Length != 0);

            if (values.Length != 0)
            {
                this.editor.Elements = new List<string>();
                foreach (var value in values)
                {
                    this.editor.Elements.Add(value.Name);
                }
            }
        }

        public void SelectAlias(string alias)
        {
            if (string.IsNullOrEmpty(alias))
            {
                this.editor.Alias = "";
                return;
            }

            this.editor.Alias = alias;
        }

        /// <summary>
        /// An empty value or the "---" entry both become an empty Subset. Any subset change clears
        /// Elements and disables OK, so a new pick is needed before confirming.
        /// </summary>
        public void SelectSubset(string subset)
        {
            if (string.IsNullOrEmpty(subset) || subset == "---")
            {
                this.editor.Subset = "";
            }
            else
            {
                this.editor.Subset = subset;
            }

            this.editor.Elements = new List<string>();
            this.editor.btnOK.IsEnabled = false;
        }
    }

    /// <summary>
    /// Interaction logic for SubsetEditor.xaml
    /// </summary>
    public partial class SubsetEditor : Window
    {
        private App _app;
        private IBrowserView _browserView;
        private bool _pageLoaded;
        private static NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public string Cell { get; private set; }
        public string[] Arguments { get; private set; }

        /// <summary>
        /// Set by Show and then updated by the bridge as the page reports changes; OK passes these
        /// values on.
        /// </summary>
        public string Subset { get; internal set; }
        public List<string> Elements { get; internal set; }
        public string Alias { get; internal set; }

        internal IBrowserView BrowserView => _browserView;

        public SubsetEditor(App app)
        {
            _app = app;
            InitializeComponent();
            this.Icon = _app.Icon;
            this.Closing += SubsetEditor_Closing;

            // The view is preloaded with the base page so it is ready before the first Show
            // supplies a dimension path.
            var uri = string.Format("{0}/#/?is-desktop-window&no-navigation", _app.Settings.UrlInUse);
            _browserView = _app.BrowserFactory.CreatePreloadedView(browserHost, uri, allowPermissionRequests: true);
            // Once this flag is set, later Show calls navigate by script inside the already loaded
            // page.
            _browserView.LoadCompleted += (sender, args) =>
            {
                _pageLoaded = true;
            };

            var browserEventManager = new BrowserEventManager(app, _browserView);
            _browserView.AttachBridge(new SubsetEditorBrowserBridge(_app, this, browserEventManager));

            // Only a positive configured zoom is applied; a null or non-positive value keeps the
            // view's default.
            if (_app.Settings.ZoomFactor.HasValue)
            {
                if (_app.Settings.ZoomFactor.Value > 0)
                {
                    _browserView.ZoomFactor = _app.Settings.ZoomFactor.Value;
                }
            }
        }

        private void SubsetEditor_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Outside shutdown or reload, the close is cancelled and the window hidden, which
            // keeps the web view alive for the next Show. The web view is disposed only on
            // shutdown, not on reload.
            if (!_app.IsClosing && !_app.IsReloading)
            {
                e.Cancel = true;

                _browserView.EvalScript($"if(typeof arcFrameHide === \"function\") arcFrameHide();");
                this.Hide();
            }
            else
            {
                if (_app.IsClosing)
                {
                    _browserView.DisposeWebView();
                }
            }
        }

        internal void Show(string cell, string[] arguments, string instance, string dimension, string hierarchy, string subset, string alias, string element)
        {
            try
            {
                this.Cell = cell;
                this.Arguments = arguments;
                this.Subset = subset;
                this.Alias = alias;

                // DefaultSize gives the height first and the width second.
                var size = _app.DefaultSize();
                this.Height = size[0];
                this.Width = size[1];
                this.WindowState = WindowState.Normal;

                string arcPath = $"/#/dimension/{Helper.EncodeName(instance)}/{Helper.EncodeName(dimension)}/{Helper.EncodeName(hierarchy)}/subset/{Helper.EncodeName(subset)}?is-desktop-window&no-navigation&alias={Helper.EncodeName(alias)}";

                // Before the first LoadCompleted, the full URL is loaded. After that, arcNavigate
                // moves to the path and arcClearSubsetSelections drops the previous picks. Each
                // call is guarded by a typeof check, so a page without those functions ignores it.
                if (!_pageLoaded)
                {
                    _browserView.LoadUrl(_app.Settings.UrlInUse + arcPath);
                }
                else
                {
                    _browserView.EvalScript($"if(typeof arcNavigate === \"function\") arcNavigate(\"{arcPath}\");");
                    _browserView.EvalScript($"if(typeof arcClearSubsetSelections === \"function\") arcClearSubsetSelections();");
                }

                this.Show();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to open subset editor");

                MessageBox.Show("Unable to open subset editor", "Subset Editor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Events
        /// <summary>
        /// Close is turned into a hide unless the app is shutting down, so the editor's properties
        /// can still be read when the selection event is raised right after.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

            _app.OnElementSelected(new ElementSelectedEventArgs()
            {
                Cell = this.Cell,
                Arguments = this.Arguments,
                Subset = this.Subset,
                Alias = this.Alias,
                Elements = this.Elements
            });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
