/*
 * A WPF dialog that loads two settings stores into its controls and writes them back when OK is
 * pressed. The first is the add-in settings at the given path; the second is settings.yml under
 * the app data folder, which holds the session timeout, admin hosts and connections. The
 * constructor fills the controls and takes deep-copied snapshots of the connection-related values.
 * btnOK_Click first compares the edits with those snapshots to set ConnectionSettingsChanged. It
 * then saves the add-in settings, probes each new admin host, each new connection and the remote
 * URL through CheckURL, and saves settings.yml only if every probe succeeds.
 */
using Pelbedex.TM1;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using YamlDotNet.Core;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Supplies the window icon, the desktop flag and the app data path; ShowHide reads
        /// IsDesktop again on every call.
        /// </summary>
        private App _app;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        // Force software rendering or some systems will fail to display the window.
        private bool _forceSoftwareRendering = true;

        /// <summary>
        /// Decides whether the restart message appears after a successful OK. It starts as the
        /// desktop flag and is cleared when no settings file existed yet.
        /// </summary>
        private bool _restartWarning;
        /// <summary>
        /// Add-in settings opened from _path; the controls are copied into this object on OK and it
        /// is saved back to the same path.
        /// </summary>
        private Pelbedex.TM1.Settings _settings;
        private string _path;

        /// <summary>
        /// Full path of settings.yml, used both to open the server settings and to save them at the
        /// end of OK.
        /// </summary>
        private string _serverSettingsPath;
        private ServerSettings _serverSettings;
        /// <summary>
        /// Grid rows bound to dgAdminHosts, each wrapping one stored URL string, so grid edits
        /// change these objects directly.
        /// </summary>
        private List<AdminHost> _adminHosts;
        /// <summary>
        /// The values from here to _originalAdminHosts are captured at the end of the constructor
        /// and compared on OK to decide ConnectionSettingsChanged.
        /// </summary>
        private bool _originalIsRemoteUrl;
        private string _originalArcUrl;
        private int _originalSessionTimeout;
        private List<AdminHost> _originalAdminHosts;

        /// <summary>
        /// Starts empty so dgConnections still has a source when settings.yml holds no connections.
        /// </summary>
        private List<Connection> _connections = new List<Connection>();
        private List<Connection> _originalConnections;
        /// <summary>
        /// Recomputed from false on every OK; true when the remote flag, URL, timeout, admin hosts
        /// or connections differ from the snapshots.
        /// </summary>
        public bool ConnectionSettingsChanged;
        /// <summary>
        /// Raised only by the reload-browsers button, and lowered again there if the save does not
        /// complete.
        /// </summary>
        public bool ForceReload;

        public Settings(App app, string path)
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception e)
            {
                // On failure the constructor returns here, so no settings are loaded and every
                // field besides the logger and the empty connection list stays unset.
                _logger.Error(e, "Unload to InitializeComponent.");
                return;
            }

            _app = app;
            this.Icon = _app.Icon;
            // The restart message is only considered in desktop mode.
            _restartWarning = app.IsDesktop;
            _path = path;

            // On first run, with no settings file at the path, Cancel is hidden and OK moves into
            // its column, so the dialog can only be left by saving. No restart warning is shown in
            // that case.
            if (!Pelbedex.TM1.Settings.Exists(path))
            {
                _restartWarning = false;
                this.btnCancel.Visibility = Visibility.Collapsed;

                System.Windows.Controls.Grid.SetColumn(this.btnOK, 2);
            }

            _settings = Pelbedex.TM1.Settings.Open(path);

            this.chkIsRemoteUrl.IsChecked = _settings.IsRemoteUrl;
            this.txtUrl.Text = _settings.Url;
            this.txtPicklistMaxSize.Text = _settings.PicklistMaxSize.ToString();
            this.txtQueryMinimumBatchSize.Text = _settings.QueryMinimumBatchSize.ToString();
            this.chkUseAsyncRequest.IsChecked = _settings.UseAsyncRequest.Value;
            this.chkUseBatchRequests.IsChecked = _settings.UseBatchRequests.Value;
            this.chkRefreshServersRelaunchesWindow.IsChecked = _settings.RefreshServersRelaunchesWindow ?? false;
            this.chkManualCalculation.IsChecked = _settings.ManualCalculation;
            this.chkMTCalculation.IsChecked = _settings.MTCalculation;
            this.chkIgnoreTM1RebuildOption.IsChecked = _settings.IgnoreTM1RebuildOption;
            this.chkSupportSubsetsInDBRW.IsChecked = _settings.SupportSubsetsInDBRW;
            this.chkCalculateBeforeSave.IsChecked = _settings.CalculateBeforeSave;
            this.chkCalculateOnSandboxChange.IsChecked = _settings.CalculateOnSandboxChange;

            // An empty prefix is shown as the default "#" (and "##" below). Because OK saves the
            // text box values, opening the dialog and pressing OK stores these defaults.
            if (string.IsNullOrEmpty(_settings.VirtualConsolidationPrefix))
            {
                this.txtVirtualConsolidationPrefix.Text = "#";
            }
            else
            {
                this.txtVirtualConsolidationPrefix.Text = _settings.VirtualConsolidationPrefix;
            }
            if (string.IsNullOrEmpty(_settings.VirtualExpressionPrefix))
            {
                this.txtVirtualExpressionPrefix.Text = "##";
            }
            else
            {
                this.txtVirtualExpressionPrefix.Text = _settings.VirtualExpressionPrefix;
            }
            this.chkDeleteAFRowsOnUpload.IsChecked = _settings.DeleteActiveFormRowsOnUpload;
            this.chkConfirmViewExportLocation.IsChecked = _settings.ConfirmViewExportLocation;
            this.chkDoNotDisplayVersionWarning.IsChecked = _settings.DoNotDisplayVersionWarning;
            this.chkDBSRecalc.IsChecked = _settings.DBSOnRecalc;
            this.chkCalcOverlayMessage.IsChecked = _settings.CalcOverlayMessage;
            this.chkDBFuncsReturnKeyErr.IsChecked = _settings.DBFuncsReturnKeyErr;
            // An empty or null key is shown as an empty password box; OK stores whatever the box
            // holds.
            this.txtAIAPIKey.Password = string.IsNullOrEmpty(_settings.AIAPIKey) ? "" : _settings.AIAPIKey;
            // Chat permission mode
            string chatMode = string.IsNullOrEmpty(_settings.Chat_PermissionMode) ? "ask" : _settings.Chat_PermissionMode;
            // Selects the item whose Tag equals the stored mode, ignoring case, with "ask" used
            // when nothing is stored. For example, a stored "ASK" selects the item tagged "ask";
            // an unknown value matches nothing and falls through to the first item below.
            foreach (System.Windows.Controls.ComboBoxItem item in cmbChatPermissionMode.Items)
            {
                if (string.Equals((string)item.Tag, chatMode, StringComparison.OrdinalIgnoreCase))
                {
                    cmbChatPermissionMode.SelectedItem = item;
                    break;
                }
            }
            if (cmbChatPermissionMode.SelectedItem == null)
                cmbChatPermissionMode.SelectedIndex = 0;
            // Empty colours show red background "#FF0000" and white font "#FFFFFF"; like the
            // prefixes, these are saved on OK.
            if (string.IsNullOrEmpty(_settings.BestPracticeCheckBackgroundColour))
            {
                this.txtBestPractiveBackgroundColour.Text = "#FF0000";
            }
            else
            {
                this.txtBestPractiveBackgroundColour.Text = _settings.BestPracticeCheckBackgroundColour;
            }
            if (string.IsNullOrEmpty(_settings.BestPracticeCheckFontColour))
            {
                this.txtBestPractiveFontColour.Text = "#FFFFFF";
            }
            else
            {
                this.txtBestPractiveFontColour.Text = _settings.BestPracticeCheckFontColour;
            }

            this.txtLocaleOverride.Text = _settings.LocaleOverride;

            // The list order is the stored value: None is 0, Sheet is 1 and Book is 2. OK writes
            // SelectedIndex straight back into RefreshOnWriteback.
            List<string> lstWritebackRefresh = new List<string> { "None", "Sheet", "Book" };
            this.cmbWritebackRefresh.ItemsSource = lstWritebackRefresh;

            // Values outside 0 to 2 fall back to 0, so a stored 5 shows None and is saved as 0.
            if (_settings.RefreshOnWriteback >= 0 && _settings.RefreshOnWriteback <= 2)
            {
                this.cmbWritebackRefresh.SelectedIndex = _settings.RefreshOnWriteback;
            }
            else
            {
                this.cmbWritebackRefresh.SelectedIndex = 0;
            }

            this.chkEnablePulseLogging.IsChecked = _settings.EnablePulseLogging;
            this.txtPulseServer.Text = _settings.PulseServer;
            this.txtUpdateStamp.Text = _settings.UpdateStamp;

            this.txtSheetCellSeekMaxRow.Text = _settings.SheetCellSeekMaxRow.ToString();
            this.txtSheetCellSeekMaxColumn.Text = _settings.SheetCellSeekMaxColumn.ToString();
            this.chkEnableSimpleTM1SheetCheck.IsChecked = _settings.EnableSimpleTM1SheetCheck;
            this.chkRecalculateFirstSheet.IsChecked = _settings.RecalculateFirstSheet;

            this.chkLogDebug.IsChecked = _settings.LogDebugMessages;
            this.chkLogTrace.IsChecked = _settings.LogTraceMessages;
            this.chkLogWarn.IsChecked = _settings.LogWarnMessages;
            this.chkLogInfo.IsChecked = _settings.LogInfoMessages;
            this.chkLogError.IsChecked = _settings.LogErrorMessages;

            _serverSettingsPath = System.IO.Path.Combine(app.AppDataPath, "settings.yml");
            _serverSettings = ServerSettings.Open(_serverSettingsPath);


            // Each stored URL string is wrapped in an AdminHost so the grid has an editable URL
            // property per row.
            this._adminHosts = _serverSettings.AdminHosts.Select(x => { return new AdminHost() { URL = x }; }).ToList();
            this.dgAdminHosts.ItemsSource = _adminHosts;

            // When settings.yml has no connections, _connections stays the empty list from its
            // initializer.
            if (_serverSettings.Connections != null)
            {
                // Copies, so an edited row is not the stored connection it is checked against.
                this._connections = Helper.DeepCopy(_serverSettings.Connections.ToList());
            }

            this.dgConnections.ItemsSource = _connections;

            // A zero or negative timeout becomes 20 before the snapshot is taken. A stored 0
            // therefore shows "20", and pressing OK without edits does not count as a connection
            // change.
            if (_serverSettings.SessionTimeout <= 0)
            {
                _serverSettings.SessionTimeout = 20;
            }
            this.txtSessionTimeout.Text = _serverSettings.SessionTimeout.ToString();

            // Snapshots are taken after all defaults are applied. The host and connection lists
            // are deep-copied, so later grid edits to the bound rows do not alter what they are
            // compared against.
            this._originalIsRemoteUrl = _settings.IsRemoteUrl;
            this._originalArcUrl = _settings.Url;
            this._originalSessionTimeout = _serverSettings.SessionTimeout;
            this._originalAdminHosts = Helper.DeepCopy(_adminHosts);
            this._originalConnections = Helper.DeepCopy(_connections);

            // Shows the culture the process is currently using, for comparison with the override
            // being typed.
            this.lblLocaleOverride.Text = $"Locale Override ({CultureInfo.CurrentCulture.Name}). Restart Required:";
        }

        /// <summary>
        /// Runs in two guarded phases. Change detection only logs its failures and never stops
        /// saving. The save phase returns early, leaving the dialog open without a DialogResult, on
        /// any parse error, failed probe or save exception.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reset on every click, so a second OK after a failed save recomputes the flag
                // from scratch.
                ConnectionSettingsChanged = false;

                if (this._originalIsRemoteUrl != chkIsRemoteUrl.IsChecked.Value)
                {
                    ConnectionSettingsChanged = true;
                }

                if (!this._originalArcUrl.Equals(this.txtUrl.Text))
                {
                    ConnectionSettingsChanged = true;
                }

                // The timeout is compared as text, so "20" against "020" counts as a change.
                if (!this._originalSessionTimeout.ToString().Equals(this.txtSessionTimeout.Text))
                {
                    ConnectionSettingsChanged = true;
                }

                //remove empty hosts
                var adminHosts = this._adminHosts.Where(x => !string.IsNullOrEmpty(x.URL)).ToList();

                //get any items which were in original but not in updated
                var original = this._originalAdminHosts.Except(adminHosts).ToList();

                //get any items which are updated and NOT in orginal
                var newItems = adminHosts.Except(this._originalAdminHosts).ToList();

                // The two Except calls form a two-way difference: any removed host or any added
                // host raises the flag. Empty rows are dropped first, so a blank row added in the
                // grid alone changes nothing.
                if (original.Any() || newItems.Any())
                {
                    ConnectionSettingsChanged = true;
                }

                //remove empty hosts
                var updatedConnections = this._connections.Where(x => !string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(x.URL)).ToList();

                //get any items which were in original but not in updated
                var original_Connections = this._originalConnections.Except(updatedConnections).ToList();

                //get any items which are updated and NOT in orginal
                var newConnections = updatedConnections.Except(this._originalConnections).ToList();

                // Connections count only when both Name and URL are non-empty; the same two-way
                // difference then decides the flag.
                if (original_Connections.Any() || newConnections.Any())
                {
                    ConnectionSettingsChanged = true;
                }
            }
            catch (Exception ez)
            {
                // Detection failures are only logged; the flag keeps whatever was set before the
                // exception and saving goes on.
                _logger.Error(ez, "Unable to check if network settings were updated.");
            }

            try
            {
                // Strip trailing slashes, so the URL is stored in the correct format 
                if (txtUrl.Text.EndsWith("/#/"))
                {
                    txtUrl.Text = txtUrl.Text.Substring(0, txtUrl.Text.Length - 3);
                }
                else if (txtUrl.Text.EndsWith("/#"))
                {
                    txtUrl.Text = txtUrl.Text.Substring(0, txtUrl.Text.Length - 2);
                }
                else if (txtUrl.Text.EndsWith("/"))
                {
                    txtUrl.Text = txtUrl.Text.Substring(0, txtUrl.Text.Length - 1);
                }

                _settings.IsRemoteUrl = chkIsRemoteUrl.IsChecked.Value;
                _settings.Url = txtUrl.Text;

                if (_settings.Url.EndsWith("/"))
                {
                    _settings.Url = _settings.Url.Remove(_settings.Url.Length - 1);
                }

                // Non-numeric text makes Parse throw. The outer catch then shows "Unable to save
                // settings", and nothing has been saved, because the add-in save comes later.
                _settings.PicklistMaxSize = Int32.Parse(txtPicklistMaxSize.Text);
                _settings.QueryMinimumBatchSize = Int32.Parse(txtQueryMinimumBatchSize.Text);
                _settings.UseAsyncRequest = chkUseAsyncRequest.IsChecked;
                _settings.UseBatchRequests = chkUseBatchRequests.IsChecked;
                _settings.RefreshServersRelaunchesWindow = chkRefreshServersRelaunchesWindow.IsChecked;
                _settings.ManualCalculation = chkManualCalculation.IsChecked;
                _settings.MTCalculation = chkMTCalculation.IsChecked;
                _settings.IgnoreTM1RebuildOption = chkIgnoreTM1RebuildOption.IsChecked;
                _settings.SupportSubsetsInDBRW = chkSupportSubsetsInDBRW.IsChecked;
                _settings.CalculateBeforeSave = chkCalculateBeforeSave.IsChecked;
                _settings.CalculateOnSandboxChange = chkCalculateOnSandboxChange.IsChecked;
                _settings.VirtualConsolidationPrefix = txtVirtualConsolidationPrefix.Text;
                _settings.VirtualExpressionPrefix = txtVirtualExpressionPrefix.Text;
                _settings.DeleteActiveFormRowsOnUpload = chkDeleteAFRowsOnUpload.IsChecked;
                _settings.ConfirmViewExportLocation = chkConfirmViewExportLocation.IsChecked;
                _settings.DoNotDisplayVersionWarning = chkDoNotDisplayVersionWarning.IsChecked;
                _settings.DBSOnRecalc = chkDBSRecalc.IsChecked;
                _settings.CalcOverlayMessage = chkCalcOverlayMessage.IsChecked;
                _settings.DBFuncsReturnKeyErr = chkDBFuncsReturnKeyErr.IsChecked;
                _settings.AIAPIKey = txtAIAPIKey.Password;
                var selectedChatMode = cmbChatPermissionMode.SelectedItem as System.Windows.Controls.ComboBoxItem;
                // Stores the selected item's Tag, or "ask" when nothing is selected.
                _settings.Chat_PermissionMode = selectedChatMode != null ? (string)selectedChatMode.Tag : "ask";
                _settings.RefreshOnWriteback = cmbWritebackRefresh.SelectedIndex;
                _settings.BestPracticeCheckBackgroundColour = txtBestPractiveBackgroundColour.Text;
                _settings.BestPracticeCheckFontColour = txtBestPractiveFontColour.Text;
                _settings.LocaleOverride = txtLocaleOverride.Text;

                _settings.PulseServer = txtPulseServer.Text;
                _settings.UpdateStamp = txtUpdateStamp.Text;
                _settings.SheetCellSeekMaxRow = int.Parse(txtSheetCellSeekMaxRow.Text);
                _settings.SheetCellSeekMaxColumn = int.Parse(txtSheetCellSeekMaxColumn.Text);
                _settings.EnableSimpleTM1SheetCheck = chkEnableSimpleTM1SheetCheck.IsChecked;
                _settings.RecalculateFirstSheet = chkRecalculateFirstSheet.IsChecked;

                _settings.EnablePulseLogging = chkEnablePulseLogging.IsChecked;
                _settings.LogDebugMessages = chkLogDebug.IsChecked;
                _settings.LogTraceMessages = chkLogTrace.IsChecked;
                _settings.LogWarnMessages = chkLogWarn.IsChecked;
                _settings.LogInfoMessages = chkLogInfo.IsChecked;
                _settings.LogErrorMessages = chkLogError.IsChecked;

                // Add-in settings are written here, before any network check. A later parse error
                // or failed probe leaves this file saved while settings.yml keeps its old
                // contents.
                _settings.Save(this._path);

                // Only URLs not present verbatim in the stored array are treated as new and
                // probed; unchanged hosts are not contacted.
                var originalAdminHostUrls = _serverSettings.AdminHosts;

                _serverSettings.SessionTimeout = Int32.Parse(this.txtSessionTimeout.Text);
                var adminHostUrls = this._adminHosts.Where(x => !string.IsNullOrEmpty(x.URL)).Select(x => x.URL).ToArray();

                foreach (var adminHost in adminHostUrls)
                {
                    if (Array.IndexOf(originalAdminHostUrls, adminHost) == -1)
                    {
                        //a new admin host, check it works
                        try
                        {
                            var parsedURI = new Uri(adminHost).ToString();

                            if (parsedURI.EndsWith("/"))
                            {
                                parsedURI = parsedURI.TrimEnd('/');
                            }

                            parsedURI += "/api/v1/Servers";

                            // validate
                            if (!CheckURL(parsedURI))
                            {
                                MessageBox.Show($"Unable to connect to admin host: {adminHost}", "Admin Host", MessageBoxButton.OK, MessageBoxImage.Error);
                                // Returning leaves the dialog open with nothing in settings.yml
                                // changed, so the user can correct the row.
                                return;
                            }
                        }
                        catch (Exception ez)
                        {
                            _logger.Error(ez, "Unable to validate admin host {0}", adminHost);
                            MessageBox.Show($"Invalid url for admin host: {adminHost}", "Admin Host", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                // Stored only after every new host passed its check, so a host that failed is
                // probed again on the next OK.
                _serverSettings.AdminHosts = adminHostUrls;

                // Stored connections, used to recognise new rows by URL only. A row that just
                // renames an existing URL is not probed again.
                var originalConnections = _serverSettings.Connections;

                var connections = this._connections.Where(x => !string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(x.URL)).ToArray();

                foreach (var connection in connections)
                {
                    // With no stored connections, every non-empty row counts as new and is probed.
                    if (originalConnections == null || originalConnections.Count(x => x.URL == connection.URL) == 0)
                    {
                        //a new connection, check it works
                        try
                        {
                            var parsedURI = new Uri(connection.URL).ToString();

                            if (parsedURI.EndsWith("/"))
                            {
                                parsedURI = parsedURI.TrimEnd('/');
                            }

                            // Connections are probed at "/api/v1/Server", while admin hosts use
                            // "/api/v1/Servers".
                            parsedURI += "/api/v1/Server";

                            // validate
                            if (!CheckURL(parsedURI))
                            {
                                MessageBox.Show($"Unable to connect to connection:\n\t{connection.URL}", "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }
                        catch (Exception ez)
                        {
                            _logger.Error(ez, "Unable to validate connection {0}", connection.URL);
                            MessageBox.Show($"Invalid url for a connection:\n\t{connection.URL}", "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }
                // Only rows with both Name and URL are stored, so blank or half-filled grid rows
                // are dropped.
                _serverSettings.Connections = connections;

                // The remote URL is probed on every OK while the box is ticked, not only when it
                // changed. The probe uses the already trimmed text with "/_api/settings" appended.
                if (chkIsRemoteUrl.IsChecked.Value)
                {
                    try
                    {
                        var arcURI = new Uri(this.txtUrl.Text).ToString();

                        if (arcURI.EndsWith("/"))
                        {
                            arcURI = arcURI.TrimEnd('/');
                        }

                        arcURI += "/_api/settings";

                        // validate
                        if (!CheckURL(arcURI))
                        {
                            MessageBox.Show($"Unable to connect to remote Arc url:\n\t{txtUrl.Text}", "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    catch (Exception ez)
                    {
                        _logger.Error(ez, "Unable to validate remote Arc url: {0}", txtUrl.Text);
                        MessageBox.Show($"Invalid url for remote Arc url:\n\t{txtUrl.Text}", "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Applies the log flags just copied into _settings to the running NLog
                // configuration, before settings.yml is saved.
                UpdateLogLevels();

                // Reached only when every probe above succeeded, so settings.yml never holds an
                // admin host, connection or remote URL that failed its check.
                _serverSettings.Save(_serverSettingsPath);

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to save settings to {0}", _path);
                MessageBox.Show("Unable to save settings", "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Set only after both saves, which is what btnReloadBrowsers_Click checks to tell
            // success from an early return.
            this.DialogResult = true;

            if (_restartWarning)
            {
                MessageBox.Show("A restart is required to use the new settings", "Restart", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves both settings files untouched; edits made in the controls and grids are
            // discarded with the window.
            this.DialogResult = false;
            this.Close();
        }

        private void btnReloadBrowsers_Click(object sender, RoutedEventArgs e)
        {
            // Saving happens only after the user answers Yes; any other answer leaves everything
            // as it was.
            if (MessageBox.Show("This will save settings, close all browser windows and reload them. Continue?", "Reload Browsers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // ForceReload is lowered again when the save below fails and the dialog stays open.
            ForceReload = true;
            btnOK_Click(sender, e);
            // DialogResult stays null after any early return in btnOK_Click, so the reload request
            // is dropped whenever the save did not finish.
            if (DialogResult != true) ForceReload = false;
        }

        private void chkIsRemoteUrl_Checked(object sender, RoutedEventArgs e)
        {
            // Refreshes which controls are enabled to match the box's new state.
            ShowHide();
        }

        /// <summary>
        /// In remote mode only the URL box is editable, because the timeout and grids belong to the
        /// local server settings; local mode is the reverse. In desktop mode the Pulse, Logs and
        /// add-in pages and the add-in-only options are collapsed. Nothing here makes them visible
        /// again, and OK still saves their values.
        /// </summary>
        private void ShowHide()
        {
            if (chkIsRemoteUrl.IsChecked.Value)
            {
                this.txtSessionTimeout.IsEnabled = false;
                this.txtUrl.IsEnabled = true;
                this.dgAdminHosts.IsEnabled = false;
                this.dgConnections.IsEnabled = false;
            }
            else
            {
                this.txtSessionTimeout.IsEnabled = true;
                this.txtUrl.IsEnabled = false;
                this.dgAdminHosts.IsEnabled = true;
                this.dgConnections.IsEnabled = true;
            }

            if (this._app.IsDesktop)
            {
                this.lbiPulse.Visibility = Visibility.Collapsed;
                this.lbiLogs.Visibility = Visibility.Collapsed;

                this.lbiAddin.Visibility = Visibility.Collapsed;
                this.lblPicklistMaxSize.Visibility = Visibility.Collapsed;
                this.txtPicklistMaxSize.Visibility = Visibility.Collapsed;
                this.lblUseAsyncRequest.Visibility = Visibility.Collapsed;
                this.chkUseAsyncRequest.Visibility = Visibility.Collapsed;
                this.lblManualCalculation.Visibility = Visibility.Collapsed;
                this.chkManualCalculation.Visibility = Visibility.Collapsed;

                this.chkMTCalculation.Visibility = Visibility.Collapsed;

                this.lblCalculateBeforeSave.Visibility = Visibility.Collapsed;
                this.chkCalculateBeforeSave.Visibility = Visibility.Collapsed;
                this.lblCalculateOnSandboxChange.Visibility = Visibility.Collapsed;
                this.chkCalculateOnSandboxChange.Visibility = Visibility.Collapsed;

                this.lblDeleteAFRowsOnUpload.Visibility = Visibility.Collapsed;
                this.chkDeleteAFRowsOnUpload.Visibility = Visibility.Collapsed;
                this.chkConfirmViewExportLocation.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The HwndSource exists only once the window has a handle, which is why the render mode is
        /// switched here rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_forceSoftwareRendering)
            {
                (PresentationSource.FromVisual((System.Windows.Media.Visual)this) as HwndSource).CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }

            // Called after the constructor has loaded the checkbox, so the initial enabled state
            // matches the stored remote flag.
            ShowHide();
        }

        /// <summary>
        /// Shows exactly one of the four page grids, chosen by the clicked item's Name. An unknown
        /// name leaves the pages as they are, and any exception is swallowed.
        /// </summary>
        private void lbMenuClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.ListBoxItem lbi = (System.Windows.Controls.ListBoxItem)sender;

            try
            {
                if (lbi.Name == "lbiConnection")
                {
                    this.grdConnection.Visibility = Visibility.Visible;
                    this.grdAddin.Visibility = Visibility.Collapsed;
                    this.grdPulse.Visibility = Visibility.Collapsed;
                    this.grdLogs.Visibility = Visibility.Collapsed;
                }
                else if (lbi.Name == "lbiAddin")
                {
                    this.grdConnection.Visibility = Visibility.Collapsed;
                    this.grdAddin.Visibility = Visibility.Visible;
                    this.grdPulse.Visibility = Visibility.Collapsed;
                    this.grdLogs.Visibility = Visibility.Collapsed;
                }
                else if (lbi.Name == "lbiPulse")
                {
                    this.grdConnection.Visibility = Visibility.Collapsed;
                    this.grdAddin.Visibility = Visibility.Collapsed;
                    this.grdPulse.Visibility = Visibility.Visible;
                    this.grdLogs.Visibility = Visibility.Collapsed;
                }
                else if (lbi.Name == "lbiLogs")
                {
                    this.grdConnection.Visibility = Visibility.Collapsed;
                    this.grdAddin.Visibility = Visibility.Collapsed;
                    this.grdPulse.Visibility = Visibility.Collapsed;
                    this.grdLogs.Visibility = Visibility.Visible;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fixes each column's current width as its minimum and then switches it to one star, so
        /// the columns share extra space but never shrink below their first measured width.
        /// </summary>
        private void SetColumnWidth(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.DataGrid grd = (System.Windows.Controls.DataGrid)sender;

            foreach (System.Windows.Controls.DataGridColumn column in grd.Columns)
            {
                column.MinWidth = column.ActualWidth;
                column.Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
            }
        }

        /// <summary>
        /// Every NLog rule gets each of the five levels switched on or off from the saved flags.
        /// ReconfigExistingLoggers then pushes the change to loggers already created, including the
        /// static one above.
        /// </summary>
        private void UpdateLogLevels()
        {
            foreach (var rule in LogManager.Configuration.LoggingRules)
            {
                if (_settings.LogDebugMessages.Value)
                {
                    rule.EnableLoggingForLevel(LogLevel.Debug);
                }
                else
                {
                    rule.DisableLoggingForLevel(LogLevel.Debug);
                }

                if (_settings.LogTraceMessages.Value)
                {
                    rule.EnableLoggingForLevel(LogLevel.Trace);
                }
                else
                {
                    rule.DisableLoggingForLevel(LogLevel.Trace);
                }

                if (_settings.LogInfoMessages.Value)
                {
                    rule.EnableLoggingForLevel(LogLevel.Info);
                }
                else
                {
                    rule.DisableLoggingForLevel(LogLevel.Info);
                }

                if (_settings.LogWarnMessages.Value)
                {
                    rule.EnableLoggingForLevel(LogLevel.Warn);
                }
                else
                {
                    rule.DisableLoggingForLevel(LogLevel.Warn);
                }

                if (_settings.LogErrorMessages.Value)
                {
                    rule.EnableLoggingForLevel(LogLevel.Error);
                }
                else
                {
                    rule.DisableLoggingForLevel(LogLevel.Error);
                }

            }

            LogManager.ReconfigExistingLoggers();

        }

        /// <summary>
        /// Returns true only when a GET to the URL answers 200 OK. A URL without an http or https
        /// scheme fails at once without any request. The timeout is TimeoutSeconds converted to
        /// milliseconds, so 30 gives 30000. HttpWebRequest raises WebException for error statuses
        /// and timeouts, which is caught here. Any other exception reaches the caller's own catch.
        /// </summary>
        private bool CheckURL(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Error("Slice settings. URL: {0} is missing protocol.", url);
                return false;
            }

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            request.Timeout = _serverSettings.TimeoutSeconds * 1000;

            request.Method = "GET";

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Catches non-error statuses other than 200, such as 204, which GetResponse
                    // does not throw for.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        _logger.Error("Slice settings - Unable to connect to {0}", url);
                        return false;
                    }
                }
            }
            catch (WebException we)
            {
                _logger.Error(we, "Slice settings - Unable to connect to {0}", url);
                return false;
            }

            return true;
        }

        #region Pulse
        /// <summary>
        /// Only tests the typed Pulse address and saves nothing. It appends "/clientlog/state" to
        /// the normalised URL and reports the outcome in a message box. Empty or unparseable text
        /// throws from Uri and is reported by the catch.
        /// </summary>
        private void btnTestPulseUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pulseURI = new Uri(txtPulseServer.Text).ToString();

                if (pulseURI.EndsWith("/"))
                {
                    pulseURI = pulseURI.TrimEnd('/');
                }

                pulseURI += "/clientlog/state";

                // validate
                if (CheckURL(pulseURI))
                {
                    MessageBox.Show("Successfully connected to Pulse server", "Pulse", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Unable to connect to Pulse server: {txtPulseServer.Text}", "Pulse", MessageBoxButton.OK, MessageBoxImage.Error);
                    _logger.Error("Unable to validate Pulse URL {0}", txtPulseServer.Text);
                }
            }
            catch (Exception ez)
            {
                MessageBox.Show($"Unable to connect to Pulse server: {txtPulseServer.Text}", "Pulse", MessageBoxButton.OK, MessageBoxImage.Error);
                _logger.Error(ez, "Unable to validate Pulse URL {0}", txtPulseServer.Text);
            }
        }
        #endregion
    }
}
