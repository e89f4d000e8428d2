/*
 * Drives a modal settings window: the constructor loads the local settings file and, unless the
 * app is remote-only, settings.yml in the app data folder, then copies every value into the
 * controls. ShowHide and DisableLockedControls hide the options each mode or client doesn't use
 * and disable the ones the administrator has locked. On OK, btnOK_Click normalises and probes the
 * server URLs through CheckURL, and records whether connection details differ from snapshots taken
 * at load. It then writes the controls back and saves both files before closing with DialogResult
 * true. The Pulse tab reuses the same probe for a one-off reachability test.
 */
using Pelbedex.TM1.Helpers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Connection = Pelbedex.TM1.API.Connection;

namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private App _app;
        /// <summary>
        /// True only for the desktop client when a settings file already existed; it decides
        /// whether a successful save ends with the restart notice.
        /// </summary>
        private bool _restartWarning;
        private Pelbedex.TM1.Settings _settings;
        /// <summary>
        /// The local settings file read in the constructor and written on OK; _serverSettingsPath
        /// below is assigned only outside remote-only mode.
        /// </summary>
        private string _path;
        private string _serverSettingsPath;
        private ServerSettings _serverSettings;
        /// <summary>
        /// _adminHosts and _connections are the grids' live ItemsSource lists, so cell edits land
        /// in them directly. _connections starts empty so ValidateServerSettings still has a list
        /// when settings.yml holds no connections.
        /// </summary>
        private List<AdminHost> _adminHosts;
        private List<Connection> _connections = new List<Connection>();
        private bool _remoteOnly;
        private bool _forceSoftwareRendering = true;

        // Seconds each admin host / connection is checked for reachability when no
        // timeout is configured, and the values loaded so changes can be detected.
        private const int DefaultCheckTimeoutSeconds = 10;
        /// <summary>
        /// _originalIsRemoteUrl and _originalArcUrl are captured before ApplyRemoteOnly runs, so
        /// when remote-only mode forces a different value, OK reports it as a connection change.
        /// </summary>
        private bool _originalIsRemoteUrl;
        private string _originalArcUrl;
        private int _originalSessionTimeout;
        /// <summary>
        /// These hold deep copies rather than the grid lists, because the grids edit the row
        /// objects in place and a shared reference would always compare as unchanged.
        /// </summary>
        private List<AdminHost> _originalAdminHosts;
        private List<Connection> _originalConnections;

        /// <summary>
        /// Set by btnOK_Click before saving, so after the dialog closes the caller can tell whether
        /// the mode, URL, timeout, admin hosts or connections differ from what was loaded. It stays
        /// false if the comparison throws.
        /// </summary>
        public bool ConnectionSettingsChanged;

        public Settings(App app, string path)
        {
            // If the XAML fails to load, the error is logged and the constructor returns with
            // every field after this point left unassigned.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not initialize the Settings window");
                return;
            }

            _app = app;
            Icon = _app.Icon;
            _restartWarning = app.IsDesktop;
            _path = path;
            // No settings file yet: Cancel is hidden and OK moves into Cancel's column, so the
            // first-run dialog can only be saved, and no restart notice follows.
            if (!Pelbedex.TM1.Settings.Exists(path))
            {
                _restartWarning = false;
                btnCancel.Visibility = Visibility.Hidden;
                btnOK.SetValue(Grid.ColumnProperty, 2);
            }
            _settings = Pelbedex.TM1.Settings.Open(path);
            _remoteOnly = app.IsRemoteOnly;
            _originalIsRemoteUrl = _settings.IsRemoteUrl;
            _originalArcUrl = _settings.Url ?? "";
            if (_remoteOnly)
            {
                _settings.ApplyRemoteOnly();
            }
            // Setting IsChecked to true raises Checked, so ShowHide can already run from this line
            // during construction; _app and _settings must be assigned before it.
            chkIsRemoteUrl.IsChecked = _settings.IsRemoteUrl;
            txtUrl.Text = _settings.Url;
            txtPicklistMaxSize.Text = _settings.PicklistMaxSize.ToString();
            txtQueryMinimumBatchSize.Text = _settings.QueryMinimumBatchSize.ToString();
            // Precondition: UseAsyncRequest and UseBatchRequests must hold values after Open,
            // since .Value on an empty nullable throws. RefreshServersRelaunchesWindow instead
            // reads as false when unset.
            chkUseAsyncRequest.IsChecked = _settings.UseAsyncRequest.Value;
            chkUseBatchRequests.IsChecked = _settings.UseBatchRequests.Value;
            chkRefreshServersRelaunchesWindow.IsChecked = _settings.RefreshServersRelaunchesWindow.GetValueOrDefault();
            chkManualCalculation.IsChecked = _settings.ManualCalculation;
            chkMTCalculation.IsChecked = _settings.MTCalculation;
            chkIgnoreTM1RebuildOption.IsChecked = _settings.IgnoreTM1RebuildOption;
            chkSupportSubsetsInDBRW.IsChecked = _settings.SupportSubsetsInDBRW;
            chkCalculateBeforeSave.IsChecked = _settings.CalculateBeforeSave;
            chkCalculateOnSandboxChange.IsChecked = _settings.CalculateOnSandboxChange;
            // Empty prefixes are shown as "#" and "##", and OK saves whatever the boxes hold, so
            // an unset prefix gets written out as that default.
            txtVirtualConsolidationPrefix.Text = (String.IsNullOrEmpty(_settings.VirtualConsolidationPrefix)) ? "#" : _settings.VirtualConsolidationPrefix;
            txtVirtualExpressionPrefix.Text = (String.IsNullOrEmpty(_settings.VirtualExpressionPrefix)) ? "##" : _settings.VirtualExpressionPrefix;
            chkDeleteAFRowsOnUpload.IsChecked = _settings.DeleteActiveFormRowsOnUpload;
            chkConfirmViewExportLocation.IsChecked = _settings.ConfirmViewExportLocation;
            chkDoNotDisplayVersionWarning.IsChecked = _settings.DoNotDisplayVersionWarning;
            chkDBSRecalc.IsChecked = _settings.DBSOnRecalc;
            chkCalcOverlayMessage.IsChecked = _settings.CalcOverlayMessage;
            chkDBFuncsReturnKeyErr.IsChecked = _settings.DBFuncsReturnKeyErr;
            txtAIAPIKey.Password = (String.IsNullOrEmpty(_settings.AIAPIKey)) ? "" : _settings.AIAPIKey;
            // The stored mode is matched against each item's Tag ignoring case, so "ASK" selects
            // the item tagged "ask". An unknown or empty mode leaves nothing selected, and the
            // first item is chosen below.
            string currentPermMode = String.IsNullOrEmpty(_settings.Chat_PermissionMode) ? "ask" : _settings.Chat_PermissionMode;
            foreach (System.Windows.Controls.ComboBoxItem item in cmbChatPermissionMode.Items)
            {
                if (String.Equals((string)item.Tag, currentPermMode, StringComparison.OrdinalIgnoreCase))
                {
                    cmbChatPermissionMode.SelectedItem = item;
                    break;
                }
            }
            if (cmbChatPermissionMode.SelectedItem == null) cmbChatPermissionMode.SelectedIndex = 0;
            // As with the prefixes, an empty colour shows a default that OK then saves.
            txtBestPractiveBackgroundColour.Text = (String.IsNullOrEmpty(_settings.BestPracticeCheckBackgroundColour)) ? "#FF0000" : _settings.BestPracticeCheckBackgroundColour;
            txtBestPractiveFontColour.Text = (String.IsNullOrEmpty(_settings.BestPracticeCheckFontColour)) ? "#FFFFFF" : _settings.BestPracticeCheckFontColour;
            txtLocaleOverride.Text = _settings.LocaleOverride;
			// Item positions matter: RefreshOnWriteback is stored as the list index, so 0, 1 and 2
			// map to None, Sheet and Book, and OK saves SelectedIndex back.
			List<string> prefs = new List<string> { "None", "Sheet", "Book" };
			cmbWritebackRefresh.ItemsSource = prefs;
			// Out-of-range values such as -1 or 5 show as None and are saved as 0 on OK.
			if (_settings.RefreshOnWriteback >= 0 && _settings.RefreshOnWriteback <= 2)
            {
				cmbWritebackRefresh.SelectedIndex = _settings.RefreshOnWriteback;
			}
			else
            {
				cmbWritebackRefresh.SelectedIndex = 0; // Default to None
			}
            chkEnablePulseLogging.IsChecked = _settings.EnablePulseLogging;
            txtPulseServer.Text = _settings.PulseServer;
            txtUpdateStamp.Text = _settings.UpdateStamp;
            // These integers are turned into text here and parsed back with Int32.Parse on OK.
            txtSheetCellSeekMaxRow.Text = _settings.SheetCellSeekMaxRow.ToString();
            txtSheetCellSeekMaxColumn.Text = _settings.SheetCellSeekMaxColumn.ToString();
            chkEnableSimpleTM1SheetCheck.IsChecked = _settings.EnableSimpleTM1SheetCheck;
            chkRecalculateFirstSheet.IsChecked = _settings.RecalculateFirstSheet;
            chkPulseSendLogs.IsChecked = _settings.PulseSendLogs;
            chkPulseLogIncludeMdx.IsChecked = _settings.PulseLogIncludeMdx;

            // Matching on Tag is exact and case-sensitive: a stored "info" finds no item and
            // leaves the box empty, and OK then saves "Info".
            var logLevel = _settings.LogLevel ?? Pelbedex.TM1.Settings.DefaultLogLevel;
            cmbLogLevel.SelectedItem = cmbLogLevel.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == logLevel);

            if (!_remoteOnly)
            {
                // Outside remote-only mode, admin hosts, connections and session timeout come from
                // settings.yml in the app data folder. In remote-only mode _serverSettings stays
                // null, and CheckURL falls back to its default timeout.
                _serverSettingsPath = System.IO.Path.Combine(app.AppDataPath, "settings.yml");
                _serverSettings = ServerSettings.Open(_serverSettingsPath);
                // Each stored host string is wrapped in an AdminHost row so the grid can edit its
                // URL; a missing list gives an empty grid.
                _adminHosts = ((_serverSettings.AdminHosts ?? new string[] { }).Select(x => new AdminHost() { URL = x })).ToList();
                dgAdminHosts.ItemsSource = _adminHosts;

                if (_serverSettings.Connections != null)
                {
                    // Copies, so an edited row is not the stored connection it is checked against.
                    _connections = Helper.DeepCopy(_serverSettings.Connections.ToList());
                }
                dgConnections.ItemsSource = _connections;

                // A missing or non-positive timeout is shown as 20 minutes. Because 20 also
                // becomes the snapshot, leaving it untouched isn't reported as a connection
                // change.
                if (_serverSettings.SessionTimeout <= 0)
                {
                    _serverSettings.SessionTimeout = 20;
                }
                txtSessionTimeout.Text = _serverSettings.SessionTimeout.ToString();
                _originalSessionTimeout = _serverSettings.SessionTimeout;
                _originalAdminHosts = Helper.DeepCopy(_adminHosts);
                _originalConnections = Helper.DeepCopy(_connections);
            }

            // Puts the current culture name, for example "en-GB", beside the override box.
            lblLocaleOverride.Text = $"Locale Override ({System.Globalization.CultureInfo.CurrentCulture.Name}). Restart Required:";
        }

        /// <summary>
        /// Order matters here. The URL is normalised first so that the probe, the change comparison
        /// and the saved value all use the same text. Both validations run before any setting is
        /// assigned, and a failed one returns with the dialog still open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            txtUrl.Text = NormaliseArcUrl(txtUrl.Text);
            // Remote-only mode always saves as remote, even though its checkbox is hidden.
            bool isRemoteUrl = _remoteOnly || (chkIsRemoteUrl.IsChecked ?? false);
            // With a local server selected, whatever URL text is present is saved without being
            // probed.
            if (isRemoteUrl && !ValidateRemoteArcUrl(txtUrl.Text)) return;

            int sessionTimeout = 0;
            string[] adminHosts = null;
            Connection[] connections = null;
            // In remote-only mode the out values stay 0 and null. HaveConnectionSettingsChanged
            // returns before reading them, and the save below skips settings.yml.
            if (!_remoteOnly && !ValidateServerSettings(out sessionTimeout, out adminHosts, out connections))
            {
                return;
            }

            // remember whether the connection details changed
            try
            {
                // Computed from the validated values before saving; if it throws, the error is
                // only logged and the save goes ahead.
                ConnectionSettingsChanged = HaveConnectionSettingsChanged(isRemoteUrl, sessionTimeout, adminHosts, connections);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not check whether connection settings changed");
            }

            try
            {
                _settings.IsRemoteUrl = isRemoteUrl;
                _settings.Url = txtUrl.Text;

                // Int32.Parse throws on text such as "abc" or an empty box; the catch below turns
                // that into the "Unable to save settings" message and keeps the dialog open.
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
                // Falls back to "ask" when no item is selected.
                if (cmbChatPermissionMode.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem) _settings.Chat_PermissionMode = (string)selectedItem.Tag;
                else _settings.Chat_PermissionMode = "ask";
                _settings.RefreshOnWriteback = cmbWritebackRefresh.SelectedIndex;
                _settings.BestPracticeCheckBackgroundColour = txtBestPractiveBackgroundColour.Text;
                _settings.BestPracticeCheckFontColour = txtBestPractiveFontColour.Text;
                _settings.LocaleOverride = txtLocaleOverride.Text;

                _settings.PulseServer = txtPulseServer.Text;
                _settings.UpdateStamp = txtUpdateStamp.Text;
                _settings.SheetCellSeekMaxRow = Int32.Parse(txtSheetCellSeekMaxRow.Text);
                _settings.SheetCellSeekMaxColumn = Int32.Parse(txtSheetCellSeekMaxColumn.Text);
                _settings.EnableSimpleTM1SheetCheck = chkEnableSimpleTM1SheetCheck.IsChecked;
                _settings.RecalculateFirstSheet = chkRecalculateFirstSheet.IsChecked;
                _settings.EnablePulseLogging = chkEnablePulseLogging.IsChecked;

                var logLevelItem = cmbLogLevel.SelectedItem as ComboBoxItem;
                _settings.LogLevel = logLevelItem != null ? (string)logLevelItem.Tag : Pelbedex.TM1.Settings.DefaultLogLevel;

                // The local file is written before settings.yml, so if the second save throws, the
                // first is already on disk when the error box appears.
                _settings.Save(_path);
                if (!_remoteOnly)
                {
                    // ValidateServerSettings already dropped blank grid rows, so only complete
                    // entries are stored.
                    _serverSettings.SessionTimeout = sessionTimeout;
                    _serverSettings.AdminHosts = adminHosts;
                    _serverSettings.Connections = connections;
                    _serverSettings.Save(_serverSettingsPath);
                }

                UpdateLogLevels();
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Unable to save settings to {0}", _path);
                MessageBox.Show("Unable to save settings", "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Reached only after both saves succeed, so the caller sees true only for a completed
            // save.
            DialogResult = true;
            if (_restartWarning)
            {
                MessageBox.Show("A restart is required to use the new settings", "Restart", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Close();
        }

        private static string NormaliseArcUrl(string url)
        {
            url = (url ?? "").Trim();
            if (url.EndsWith("/#/")) url = url.Substring(0, url.Length - 3);
            else if (url.EndsWith("/#")) url = url.Substring(0, url.Length - 2);
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Returns true when the URL passes IsValidArcUrl and its /_api/settings path answers 200.
        /// A malformed URL always blocks; an unreachable server blocks only if the user declines
        /// the Yes/No prompt, whose default is No. Each failure switches to the Connection page
        /// first so the message matches the visible fields.
        /// </summary>
        private bool ValidateRemoteArcUrl(string url)
        {
            if (!Pelbedex.TM1.Settings.IsValidArcUrl(url))
            {
                ShowConnectionSection();
                MessageBox.Show("Enter the URL of the Arc server, for example https://arc.example.com:7070",
                    "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                txtUrl.Focus();
                return false;
            }
            if (CheckURL(url + "/_api/settings")) return true;
            ShowConnectionSection();
            return MessageBox.Show($"Unable to connect to the Arc server:\n\t{url}\n\nSave this URL anyway?",
                "Connection", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Builds the arrays that OK saves, dropping admin hosts with no URL and connections
        /// missing a Name or URL. It then checks the session timeout and probes each new entry; the
        /// first failure shows a message on the Connection page and returns false.
        /// </summary>
        private bool ValidateServerSettings(out int sessionTimeout, out string[] adminHosts, out Connection[] connections)
        {
            adminHosts = _adminHosts.Where(x => !String.IsNullOrEmpty(x.URL)).Select(x => x.URL).ToArray();
            connections = _connections.Where(x => !String.IsNullOrEmpty(x.Name) && !String.IsNullOrEmpty(x.URL)).ToArray();

            // For example, "30" passes, while "0", "-5", "1.5" or an empty box fail.
            if (!Int32.TryParse(txtSessionTimeout.Text, out sessionTimeout) || sessionTimeout <= 0)
            {
                ShowConnectionSection();
                MessageBox.Show("Arc Session Timeout must be a whole number of minutes greater than 0", "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // only check the new or edited entries
            var existingAdminHosts = _serverSettings.AdminHosts ?? new string[] { };
            foreach (var adminHost in adminHosts)
            {
                if (Array.IndexOf(existingAdminHosts, adminHost) != -1) continue;
                try
                {
                    var uri = new Uri(adminHost);
                    var url = uri.ToString().TrimEnd('/') + "/api/v1/Servers";
                    if (!CheckURL(url))
                    {
                        ShowConnectionSection();
                        MessageBox.Show("Unable to connect to admin host: " + adminHost, "Admin Host", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Settings: admin host {0} is not a valid URL", adminHost);
                    ShowConnectionSection();
                    MessageBox.Show("Invalid url for admin host: " + adminHost, "Admin Host", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            var existingConnections = _serverSettings.Connections ?? new Connection[] { };
            foreach (var connection in connections)
            {
                // A connection is skipped when any loaded connection has the same URL, so renaming
                // a row without changing its URL triggers no probe.
                if (existingConnections.Any(x => x.URL == connection.URL)) continue;
                try
                {
                    var uri = new Uri(connection.URL);
                    // Connections are probed on the singular "/api/v1/Server" path, unlike admin
                    // hosts.
                    var url = uri.ToString().TrimEnd('/') + "/api/v1/Server";
                    if (!CheckURL(url))
                    {
                        ShowConnectionSection();
                        MessageBox.Show("Unable to connect to connection:\n\t" + connection.URL, "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Settings: connection {0} is not a valid URL", connection.URL);
                    ShowConnectionSection();
                    MessageBox.Show("Invalid url for a connection:\n\t" + connection.URL, "Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stops at the first difference. Mode and URL are compared in every case; the timeout and
        /// lists only outside remote-only mode. The URL comparison is ordinal, so a difference in
        /// case alone counts as a change.
        /// </summary>
        private bool HaveConnectionSettingsChanged(bool isRemoteUrl, int sessionTimeout, string[] adminHosts, Connection[] connections)
        {
            if (_originalIsRemoteUrl != isRemoteUrl) return true;
            if (!String.Equals(_originalArcUrl, txtUrl.Text, StringComparison.Ordinal)) return true;
            if (_remoteOnly) return false;

            if (_originalSessionTimeout != sessionTimeout) return true;

            // Host strings are rewrapped as AdminHost so they can be compared with the snapshot.
            // Except is checked in both directions, so an entry present on only one side is caught
            // either way; which entries match depends on AdminHost and Connection equality.
            var newAdminHosts = adminHosts.Select(x => new AdminHost() { URL = x }).ToList();
            if (_originalAdminHosts.Except(newAdminHosts).Any() || newAdminHosts.Except(_originalAdminHosts).Any()) return true;

            if (_originalConnections.Except(connections).Any() || connections.Except(_originalConnections).Any()) return true;

            return false;
        }

        /// <summary>
        /// Selecting the item raises its Selected handler, lbMenuClick, which brings the connection
        /// page to the front.
        /// </summary>
        private void ShowConnectionSection()
        {
            lbiConnection.IsSelected = true;
        }

        /// <summary>
        /// Nothing has been written to disk at this point, because values are copied back only in
        /// btnOK_Click.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Set when the user asks to save the settings and reload all browser windows.
        /// </summary>
        public bool ForceReload;

        /// <summary>
        /// ForceReload is raised before delegating to OK, so it is already set when a successful
        /// save closes the dialog. If validation or saving fails, the dialog stays open and
        /// ForceReload is lowered again.
        /// </summary>
        private void btnReloadBrowsers_Click(object sender, RoutedEventArgs e)
        {
            const string message = "This will save settings, close all browser windows and reload them. Continue?";
            if (MessageBox.Show(message, "Reload Browsers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            ForceReload = true;
            btnOK_Click(sender, e);
            if (DialogResult != true) ForceReload = false;
        }

        private void chkIsRemoteUrl_Checked(object sender, RoutedEventArgs e)
        {
            ShowHide();
        }

        /// <summary>
        /// Runs on Loaded and each time the remote checkbox toggles. Remote-only mode hides the
        /// mode switch, timeout and both grids; otherwise the checkbox decides whether the URL box
        /// or the local-server fields are editable. The desktop client also hides three pages and
        /// the workbook options. DisableLockedControls runs last so locks override the enabling
        /// done here.
        /// </summary>
        private void ShowHide()
        {
            if (_remoteOnly)
            {
                chkIsRemoteUrl.IsChecked = true;
                lblIsRemoteUrl.Visibility = Visibility.Collapsed;
                chkIsRemoteUrl.Visibility = Visibility.Collapsed;
                txtUrl.IsEnabled = true;
                lblSessionTimeout.Visibility = Visibility.Collapsed;
                txtSessionTimeout.Visibility = Visibility.Collapsed;
                lblAdminHosts.Visibility = Visibility.Collapsed;
                dgAdminHosts.Visibility = Visibility.Collapsed;
                lblConnections.Visibility = Visibility.Collapsed;
                dgConnections.Visibility = Visibility.Collapsed;
                // The rows are zeroed as well as their contents collapsed, because their MinHeight
                // of 100 would otherwise leave empty space.
                foreach (RowDefinition row in new[] { rowAdminHosts, rowConnections })
                {
                    row.MinHeight = 0;
                    row.Height = new GridLength(0);
                }
            }

            // Precondition: .Value expects the checkbox never to be in the indeterminate state.
            if (!_remoteOnly && chkIsRemoteUrl.IsChecked.Value)
            {
                txtSessionTimeout.IsEnabled = false;
                txtUrl.IsEnabled = true;
                dgAdminHosts.IsEnabled = false;
                dgConnections.IsEnabled = false;
            }
            else if (!_remoteOnly)
            {
                txtSessionTimeout.IsEnabled = true;
                txtUrl.IsEnabled = false;
                dgAdminHosts.IsEnabled = true;
                dgConnections.IsEnabled = true;
            }

            if (_app.IsDesktop)
            {
                lbiPulse.Visibility = Visibility.Collapsed;
                lbiLogs.Visibility = Visibility.Collapsed;
                lbiAddin.Visibility = Visibility.Collapsed;
                lblPicklistMaxSize.Visibility = Visibility.Collapsed;
                txtPicklistMaxSize.Visibility = Visibility.Collapsed;
                lblUseAsyncRequest.Visibility = Visibility.Collapsed;
                chkUseAsyncRequest.Visibility = Visibility.Collapsed;
                lblManualCalculation.Visibility = Visibility.Collapsed;
                chkManualCalculation.Visibility = Visibility.Collapsed;
                chkMTCalculation.Visibility = Visibility.Collapsed;
                lblCalculateBeforeSave.Visibility = Visibility.Collapsed;
                chkCalculateBeforeSave.Visibility = Visibility.Collapsed;
                lblCalculateOnSandboxChange.Visibility = Visibility.Collapsed;
                chkCalculateOnSandboxChange.Visibility = Visibility.Collapsed;
                lblDeleteAFRowsOnUpload.Visibility = Visibility.Collapsed;
                chkDeleteAFRowsOnUpload.Visibility = Visibility.Collapsed;
                chkConfirmViewExportLocation.Visibility = Visibility.Collapsed;
            }

            DisableLockedControls();
        }

        /// <summary>
        /// Greys out (and explains) every setting the administrator has locked in
        /// desktop.overrides.yml.
        /// </summary>
        private void DisableLockedControls()
        {
            // Keys are setting names passed to _settings.IsLocked, each paired with the control
            // that edits that setting; a control not listed here can't be locked.
            var locked = new Dictionary<string, Control>
            {
                { "IsRemoteUrl", chkIsRemoteUrl },
                { "Url", txtUrl },
                { "UseBatchRequests", chkUseBatchRequests },
                { "UseAsyncRequest", chkUseAsyncRequest },
                { "RefreshServersRelaunchesWindow", chkRefreshServersRelaunchesWindow },
                { "PicklistMaxSize", txtPicklistMaxSize },
                { "CalculateOnSandboxChange", chkCalculateOnSandboxChange },
                { "ManualCalculation", chkManualCalculation },
                { "MTCalculation", chkMTCalculation },
                { "CalculateBeforeSave", chkCalculateBeforeSave },
                { "VirtualExpressionPrefix", txtVirtualExpressionPrefix },
                { "VirtualConsolidationPrefix", txtVirtualConsolidationPrefix },
                { "DeleteActiveFormRowsOnUpload", chkDeleteAFRowsOnUpload },
                { "ConfirmViewExportLocation", chkConfirmViewExportLocation },
                { "IgnoreTM1RebuildOption", chkIgnoreTM1RebuildOption },
                { "DoNotDisplayVersionWarning", chkDoNotDisplayVersionWarning },
                { "DBFuncsReturnKeyErr", chkDBFuncsReturnKeyErr },
                { "AIAPIKey", txtAIAPIKey },
                { "DBSOnRecalc", chkDBSRecalc },
                { "RefreshOnWriteback", cmbWritebackRefresh },
                { "BestPracticeCheckBackgroundColour", txtBestPractiveBackgroundColour },
                { "BestPracticeCheckFontColour", txtBestPractiveFontColour },
                { "LocaleOverride", txtLocaleOverride },
                { "QueryMinimumBatchSize", txtQueryMinimumBatchSize },
                { "SupportSubsetsInDBRW", chkSupportSubsetsInDBRW },
                { "CalcOverlayMessage", chkCalcOverlayMessage },
                { "Chat_PermissionMode", cmbChatPermissionMode },
                { "LogLevel", cmbLogLevel },
            };

            // This only ever disables: a locked control stays disabled after ShowHide runs again,
            // while unlocked ones keep whatever state ShowHide gave them.
            foreach (var setting in locked)
            {
                if (!_settings.IsLocked(setting.Key)) continue;
                setting.Value.IsEnabled = false;
                setting.Value.ToolTip = "Set by your administrator in desktop.overrides.yml";
                // WPF doesn't show tooltips on disabled controls by default, so without this the
                // explanation would never appear.
                ToolTipService.SetShowOnDisabled(setting.Value, true);
            }
        }

        /// <summary>
        /// The HwndSource exists only once the window has a handle, which is why the render mode is
        /// switched here rather than in the constructor. The change affects this window alone.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_forceSoftwareRendering)
            {
                var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
            ShowHide();
        }

        /// <summary>
        /// All four pages share one grid cell, so exactly one is made Visible and the rest Hidden;
        /// an unlisted item name leaves the pages as they are.
        /// </summary>
        private void lbMenuClick(object sender, RoutedEventArgs e)
        {
            var selection = (ListBoxItem)sender;

            try
            {
                if (selection.Name == "lbiConnection")
                {
                    grdConnection.Visibility = Visibility.Visible;
                    grdAddin.Visibility = Visibility.Hidden;
                    grdPulse.Visibility = Visibility.Hidden;
                    grdLogs.Visibility = Visibility.Hidden;
                }
                else if (selection.Name == "lbiAddin")
                {
                    grdConnection.Visibility = Visibility.Hidden;
                    grdAddin.Visibility = Visibility.Visible;
                    grdPulse.Visibility = Visibility.Hidden;
                    grdLogs.Visibility = Visibility.Hidden;
                }
                else if(selection.Name == "lbiPulse")
                {
                    grdConnection.Visibility = Visibility.Hidden;
                    grdAddin.Visibility = Visibility.Hidden;
                    grdPulse.Visibility = Visibility.Visible;
                    grdLogs.Visibility = Visibility.Hidden;
                }
                else if(selection.Name == "lbiLogs")
                {
                    grdConnection.Visibility = Visibility.Hidden;
                    grdAddin.Visibility = Visibility.Hidden;
                    grdPulse.Visibility = Visibility.Hidden;
                    grdLogs.Visibility = Visibility.Visible;
                }
            }
            catch
            {}
        }

        /// <summary>
        /// On Loaded, each column keeps its auto-sized width as a minimum and then switches to star
        /// sizing, so columns share spare width but never shrink below their initial content.
        /// </summary>
        private void SetColumnWidth(object sender, RoutedEventArgs e)
        {
            foreach (var column in ((DataGrid)sender).Columns)
            {
                column.MinWidth = column.ActualWidth;
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
        }

        private void UpdateLogLevels()
        {
            _settings.ApplyLogLevel();
        }

        private bool CheckURL(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Warn("Settings: URL {0} is missing the protocol", url);
                return false;
            }

            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // The timeout comes from settings.yml when positive, otherwise 10 seconds:
            // TimeoutSeconds 0 gives 10000 ms and 30 gives 30000 ms.
            int checkTimeout = _serverSettings != null && _serverSettings.TimeoutSeconds > 0
                ? _serverSettings.TimeoutSeconds : DefaultCheckTimeoutSeconds;
            request.Timeout = checkTimeout * 1000;
            request.Method = "GET";
            try
            {
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    // GetResponse raises WebException for error statuses, which is caught below;
                    // this test also rejects success codes other than 200, such as 204.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _logger.Warn("Settings: could not connect to {0}, status {1}", url, response.StatusCode);
                        return false;
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                _logger.Warn(e, "Settings: could not connect to {0}", url);
                return false;
            }
            return true;
        }

        private void btnTestPulseUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var uri = new Uri(txtPulseServer.Text);
                var url = uri.ToString();

                if (url.EndsWith("/")) url = url.TrimEnd('/');

                url += "/clientlog/state";

                if (CheckURL(url))
                {
                    MessageBox.Show("Successfully connected to Pulse server", "Pulse", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Unable to connect to Pulse server: " + txtPulseServer.Text, "Pulse", MessageBoxButton.OK, MessageBoxImage.Error);
                    _logger.Warn("Settings: could not connect to Pulse URL {0}", txtPulseServer.Text);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to connect to Pulse server: " + txtPulseServer.Text, "Pulse", MessageBoxButton.OK, MessageBoxImage.Error);
                _logger.Warn(ex, "Settings: could not connect to Pulse URL {0}", txtPulseServer.Text);
            }
        }
    }
}
