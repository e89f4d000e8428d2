/*
 * Loads, completes and saves application settings kept as YAML, then overlays values fetched from
 * a local web API. Open starts from hard-coded defaults and swaps them for the file's contents
 * when the file deserializes. Nullable options the file left unset are filled in and mark the file
 * for rewriting, and the settings endpoint at Url then supplies Pulse and sheet-check values. The
 * file is written back when options were filled or no file was read. Save writes every property
 * not marked YamlIgnore, then passes the object to API.Instances.UpdateSettings.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelbedex.TM1
{
    public class Settings
    {
        static ILogger _logger = LogManager.GetCurrentClassLogger();

        public bool IsRemoteUrl { get; set; } = false;
        /// <summary>
        /// Base address of the local API that Open queries; once a file is read, the value comes
        /// from the file or from this initialiser.
        /// </summary>
        public string Url { get; set; } = "http://localhost:7070";
        public string UrlInUse { get; set; }
        /// <summary>
        /// YamlIgnore properties are never written by Save or read from the file; their values come
        /// from initialisers, Open's defaults or the API response.
        /// </summary>
        [YamlIgnore]
        public string PulseServer { get; set; }
        public int QueryMinimumBatchSize { get; set; } = 250;
        public int LocalPortNo { get; set; } = 7070;
        public int PicklistMaxSize { get; set; } = 100;
        [YamlIgnore]
        public Nullable<bool> EnablePulseLogging { get; set; } = false;
        [YamlIgnore]
        public Nullable<bool> DeterminePulseAddressFromTM1 { get; set; } = false;
        [YamlIgnore]
        public string TM1AdminServerURLs { get; set; }
        [YamlIgnore]
        public List<string> TM1AdminServers { get; set; } = null;
        /// <summary>
        /// Open sets this only after the file deserializes; when it stays false, Open writes the
        /// file at path.
        /// </summary>
        public bool HasSettings { get; private set; } = false;
        /// <summary>
        /// Open turns a zero here, including a key absent from the file, into 4, but only when a
        /// file was read; without a file it stays 0.
        /// </summary>
        public int ConnectionPoolSize { get; set; }
        /// <summary>
        /// Nullable options let Open tell a key missing from the file (null) from one set to false,
        /// so only missing ones are filled and saved.
        /// </summary>
        public Nullable<bool> UseAsyncRequest { get; set; }

        public Nullable<bool> UseBatchRequests { get; set; }
        [YamlIgnore]
        public Nullable<bool> UseSSLForPulse { get; set; } = false;
        public Nullable<bool> RefreshServersRelaunchesWindow { get; set; }
        
        #region Arc 2.19 Settings

        public Nullable<bool> ManualCalculation { get; set; }
        public Nullable<bool> MTCalculation { get; set; }
        public Nullable<bool> IgnoreTM1RebuildOption { get; set; }
        public Nullable<bool> CalculateBeforeSave { get; set; }
        public Nullable<bool> CalculateOnSandboxChange { get; set; }
        public Nullable<double> ZoomFactor { get; set; }

        #endregion

        #region Arc 3.0 Settings

        public string VirtualConsolidationPrefix { get; set; }
        public string VirtualExpressionPrefix { get; set; }

        #endregion

        #region Arc 3.9
        public Nullable<bool> DeleteActiveFormRowsOnUpload { get; set; }

        #endregion

        #region Arc 4.9
        public Nullable<bool> ConfirmViewExportLocation { get; set; }

        #endregion

        #region Arc 5.1
        public Nullable<bool> DoNotDisplayVersionWarning { get; set; }

        #endregion

        #region Arc 5.3
        public Nullable<bool> DBSOnRecalc { get; set; }

        public Nullable<bool> CalcOverlayMessage { get; set; }

        #endregion

        #region Arc 5.5
        public Nullable<bool> DBFuncsReturnKeyErr { get; set; }
        #endregion

        #region Arc 6.0
        /// <summary>
        /// EnableSimpleTM1SheetCheck, RecalculateFirstSheet and the SheetCellSeekMax values below
        /// are replaced from the API response when that request succeeds.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> EnableSimpleTM1SheetCheck { get; set; } = false;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> EnableSheetActivateEvent { get; set; } = true;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> EnableSheetCalculateEvent { get; set; } = true;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> RecalculateFirstSheet { get; set; } = false;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> EnableDiagnosticDebug { get; set; } = false;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> SettingsFileCopiedFromXLLDir { get; set; } = false;
        [YamlDotNet.Serialization.YamlIgnore]
        public Nullable<bool> DisableCellEvaluate { get; set; } = false;
        [YamlDotNet.Serialization.YamlIgnore]
        public int SheetCellSeekMaxRow { get; set; }
        [YamlDotNet.Serialization.YamlIgnore]
        public int SheetCellSeekMaxColumn { get; set; }
        [YamlDotNet.Serialization.YamlIgnore]
        public string LastSaveAsWorkbookName { get; set; }
        [YamlDotNet.Serialization.YamlIgnore]
        public string IniFilePath { get; set; }
        /// <summary>
        /// Taken from the top level of the API response, not from its SlicePulseLogging section.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public bool SingleRequestApplicationUpdate { get; set; } = false;
        #endregion

        #region Arc 6.0 Pulse Config
        /// <summary>
        /// Open sets this to an empty string by default and then takes it from the API response.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public string UpdateStamp { get; set; }
        #endregion

        #region Arc 6.0 AI Config
        public string AIAPIKey { get; set; }
        public string AIProvider { get; set; }
        public string AIEndpoint { get; set; }
        public string AILLMName { get; set; }
        /// <summary>
        /// Deserialization builds a new Settings, so properties with initialisers such as this one
        /// keep them when the file lacks the key.
        /// </summary>
        public string Chat_PermissionMode { get; set; } = "ask";
        #endregion

        #region Arc 6.0 Writeback
        public int RefreshOnWriteback { get; set; } = 0;
        #endregion

        #region Arc 6.1 Best Practice
        public string BestPracticeCheckBackgroundColour { get; set; }
        public string BestPracticeCheckFontColour { get; set; }
        #endregion

        #region Arc 6.4 Locale
		public string LocaleOverride { get; set; }
        #endregion

        #region Arc 6.5 Subset in DBRW

        public Nullable<bool> SupportSubsetsInDBRW { get; set; }

        #endregion

        #region Arc 6.0 Logger
        /// <summary>
        /// Only these initialisers set the log flags; Open never fills them when the file leaves
        /// them null.
        /// </summary>
        public Nullable<bool> LogDebugMessages { get; set; } = false;
        public Nullable<bool> LogTraceMessages { get; set; } = false;
        public Nullable<bool> LogWarnMessages { get; set; } = false;
        public Nullable<bool> LogInfoMessages { get; set; } = true;
        public Nullable<bool> LogErrorMessages { get; set; } = true;
        #endregion
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Never throws for a missing or unreadable file or an unreachable API. Both failures are
        /// logged, and whatever values were already set are kept.
        /// </summary>
        public static Settings Open(string path)
        {
            var content = default(string);
            var updateSettings = false;

            // These defaults apply when there is no file or reading fails. A successful read
            // replaces this object, so the file values and property initialisers win.
            var settings = new Settings();
            settings.IsRemoteUrl = false;
            settings.Url = "http://localhost:7070";
            settings.QueryMinimumBatchSize = 250;
            settings.PicklistMaxSize = 100;
            settings.LocalPortNo = 7070;
            settings.UseAsyncRequest = false;
            settings.UseBatchRequests = false;
            settings.RefreshServersRelaunchesWindow = false;
            settings.ManualCalculation = true;
            settings.MTCalculation = true;
            settings.IgnoreTM1RebuildOption = true;
            settings.CalculateBeforeSave = false;
            settings.CalculateOnSandboxChange = true;
            settings.PulseServer = "http://localhost:8099";
            settings.EnableSimpleTM1SheetCheck = false;
            settings.RecalculateFirstSheet = false;
            settings.SheetCellSeekMaxRow = 50;
            settings.SheetCellSeekMaxColumn = 50;
            settings.DeterminePulseAddressFromTM1 = false;
            settings.UpdateStamp = "";
            settings.UseSSLForPulse = false;

            settings.EnableSimpleTM1SheetCheck = false;
            settings.RecalculateFirstSheet = false;
            settings.DisableCellEvaluate = false;
            settings.EnableSheetActivateEvent = true;
            settings.EnableSheetCalculateEvent = true;
            settings.EnableDiagnosticDebug = false;
            settings.DeleteActiveFormRowsOnUpload = true;
            settings.ConfirmViewExportLocation = true;
            settings.DoNotDisplayVersionWarning = true;
            settings.DBSOnRecalc = false;
            settings.CalcOverlayMessage = true;
            settings.EnablePulseLogging = false;
            settings.RefreshOnWriteback = 0;
            settings.BestPracticeCheckBackgroundColour = "#FF0000";
            settings.BestPracticeCheckFontColour = "#FFFFFF";
            settings.SupportSubsetsInDBRW = true;

            if (File.Exists(path))
            {
                try
                {
                    content = File.ReadAllText(path);
                    // IgnoreUnmatchedProperties skips keys that have no matching property instead
                    // of failing. "?? settings" keeps the defaults if Deserialize returns null,
                    // and the result is still marked as read.
                    settings = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<Settings>(content) ?? settings;
                    settings.HasSettings = true;

                    // Each fill below marks the file for rewriting, so a later Open finds the
                    // value already set.
                    if (settings.ConnectionPoolSize == 0)
                    {
                        settings.ConnectionPoolSize = 4;
                        updateSettings = true;
                    }

                    if (!settings.UseAsyncRequest.HasValue)
                    {
                        settings.UseAsyncRequest = false;
                        updateSettings = true;
                    }
                    if (!settings.UseBatchRequests.HasValue)
                    {
                        settings.UseBatchRequests = false;
                        updateSettings = true;
                    }
                    if (!settings.RefreshServersRelaunchesWindow.HasValue)
                    {
                        settings.RefreshServersRelaunchesWindow = false;
                        updateSettings = true;
                    }

                    #region Arc 2.19 Settings

                    if (!settings.ManualCalculation.HasValue)
                    {
                        settings.ManualCalculation = true;
                        updateSettings = true;
                    }

                    if(!settings.MTCalculation.HasValue)
                    {
                        settings.MTCalculation = true;
                        updateSettings = true;
                    }

                    if (!settings.IgnoreTM1RebuildOption.HasValue)
                    {
                        settings.IgnoreTM1RebuildOption = true;
                        updateSettings = true;
                    }

                    if (!settings.SupportSubsetsInDBRW.HasValue)
                    {
                        settings.SupportSubsetsInDBRW = true;
                        updateSettings = true;
                    }

                    if (!settings.CalculateBeforeSave.HasValue)
                    {
                        settings.CalculateBeforeSave = false;
                        updateSettings = true;
                    }

                    if (!settings.CalculateOnSandboxChange.HasValue)
                    {
                        settings.CalculateOnSandboxChange = true;
                        updateSettings = true;
                    }

                    #endregion

                    #region Arc 3.9 Settings

                    if (!settings.DeleteActiveFormRowsOnUpload.HasValue)
                    {
                        settings.DeleteActiveFormRowsOnUpload = true;
                        updateSettings = true;
                    }

                    #endregion

                    #region Arc 4.9 Settings

                    if (!settings.ConfirmViewExportLocation.HasValue)
                    {
                        settings.ConfirmViewExportLocation = true;
                        updateSettings = true;
                    }

                    #endregion

                    #region Arc 5.1 Settings

                    if (!settings.DoNotDisplayVersionWarning.HasValue)
                    {
                        settings.DoNotDisplayVersionWarning = true;
                        updateSettings = true;
                    }

                    #endregion

                    #region Arc 5.3 Settings

                    if (!settings.DBSOnRecalc.HasValue)
                    {
                        settings.DBSOnRecalc = false;
                        updateSettings = true;
                    }
                    if (!settings.CalcOverlayMessage.HasValue)
                    {
                        settings.CalcOverlayMessage = true;
                        updateSettings = true;
                    }

                    #endregion

                    #region Arc 5.5 Settings
                    // This option has no default before reading, so when no file exists it stays
                    // null.
                    if (!settings.DBFuncsReturnKeyErr.HasValue)
                    {
                        settings.DBFuncsReturnKeyErr = false;
                        updateSettings = true;
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // A read or parse failure leaves HasSettings false, so the file at path is
                    // rewritten from the default object further down.
                    _logger.Error(e, "Unable to read settings file from {0}", path);
                }
            }

            try
            {
                TM1.API.ArcSettings arcSettings;

                var client = new RestSharp.RestClient(settings.Url);
                _logger.Debug("Settings.Open. RestClient created for URL: {0}", settings.Url);

                _logger.Debug("Settings.Open. Requesting settings from Arc API: {0}", "_api/settings?audience=slice");
                var request = new RestSharp.RestRequest("_api/settings?audience=slice", RestSharp.Method.GET);

                var responseTask = client.ExecuteAsync(request);
                // Blocks until the request completes, because Open is synchronous.
                responseTask.Wait();

                var response = responseTask.Result;
                _logger.Debug("Settings.Open. Settings response received. StatusCode: {0}, IsSuccessful: {1}",
                    response.StatusCode, response.IsSuccessful);

                // A failed response throws into the catch below, which logs it and leaves the
                // Pulse values as they were.
                if (!response.IsSuccessful)
                {
                    var errorMessage = "Error retrieving settings response from Arc.";
                    _logger.Error("Settings.Open. Settings request failed. StatusCode: {0}, ErrorMessage: {1}, ErrorException: {2}",
                        response.StatusCode, response.ErrorMessage, response.ErrorException?.Message);
                    throw new ApplicationException(errorMessage, response.ErrorException);
                }

                _logger.Debug("Settings.Open. Deserializing settings response. Content length: {0}",
                    response.Content?.Length ?? 0);

                // The assignments run in order, so an exception partway through, such as a missing
                // SlicePulseLogging section, leaves the earlier ones applied.
                arcSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<TM1.API.ArcSettings>(response.Content);
                settings.EnablePulseLogging = arcSettings.SlicePulseLogging.Enabled;

                settings.PulseServer = arcSettings.SlicePulseLogging.PulseURL;
                settings.UpdateStamp = arcSettings.SlicePulseLogging.UpdateStamp;
                settings.SheetCellSeekMaxRow = arcSettings.SlicePulseLogging.SheetCellSeekMaxRow;
                settings.SheetCellSeekMaxColumn = arcSettings.SlicePulseLogging.SheetCellSeekMaxCol;
                settings.EnableSimpleTM1SheetCheck = arcSettings.SlicePulseLogging.EnableSimpleTM1SheetCheck;
                settings.RecalculateFirstSheet = arcSettings.SlicePulseLogging.RecalculateFirstSheet;
                settings.SingleRequestApplicationUpdate = arcSettings.SingleRequestApplicationUpdate;
                
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to set Pulse logging settings from Arc");
            }

            // Saving here also pushes the settings to the instance objects, through Save.
            if(updateSettings || !(settings.HasSettings))
            {
                settings.Save(path);
            }

            return settings;
        }

        /// <summary>
        /// The file write and the instance update are independent: a failed write is logged and
        /// UpdateSettings still runs.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Both this serializer and Open's deserializer use property names unchanged, so
                // keys written here are read back by Open; the public HasSettings is written too.
                var serializer = new YamlDotNet.Serialization.Serializer();
                var content = serializer.Serialize(this);
                File.WriteAllText(path, content);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to save settings to file {0}", path);
            }

            try
            {
                TM1.API.Instances.UpdateSettings(this);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Save. Unable to update settings on instance objects");
            }
        }
    }
}
