/*
 * Holds the add-in's user settings and the rules for loading, locking and saving them. Open starts
 * from built-in defaults and replaces them with the YAML file when there is one. It then fills
 * known missing values, settles LogLevel, writes the overrides sample, applies administrator
 * overrides and asks the Arc server for further settings. It saves back when anything was filled
 * in or no file was read. Overrides keep each user value in _lockedUserValues, and Save writes a
 * copy carrying those values, so the file never holds an administrator's value. ApplyLogLevel
 * pushes the chosen level into NLog's shared rules and into a static minimum that
 * IsUserLogLevelEnabled checks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using YamlDotNet.Serialization;
using Pelbedex.TM1.API;
using NLog;
using System.Reflection;
using RestSharp;
using Newtonsoft.Json;

namespace Pelbedex.TM1
{
    /// <summary>
    /// One instance holds both values backed by the file and values set only in memory by overrides
    /// and by Arc. Only properties without YamlIgnore reach the settings file, and the log level
    /// state is static and shared by all instances.
    /// </summary>
    public class Settings
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        // Default local (embedded cube4 server) port.
        public const int DefaultLocalPortNo = 7070;
        private static readonly string DefaultEmbeddedServerUrl = "http://localhost:" + DefaultLocalPortNo;

        /// <summary>
        /// Used wherever LogLevel is null. It must be one of LogLevels, because ApplyLogLevel
        /// parses it with NLog.
        /// </summary>
        public const string DefaultLogLevel = "Info";

        public const string PulseLogTargetName = "pulseLog";

        // Log levels from least to most severe, mirroring NLog's ordering.
        public static readonly IReadOnlyList<string> LogLevels = new[] { "Trace", "Debug", "Info", "Warn", "Error" };

        // The file holding settings overrides supplied by administrators.
        // Sits alongside desktop.settings.yml and takes precedence over it.
        public const string OverridesFileName = "desktop.overrides.yml";

        // The file describing overridable settings as commented-out values.
        // Written into the same directory and never read.
        public const string OverridesSampleFileName = "desktop.overrides.sample.yml";

        // The embedded copy of the sample, so it can be written without depending on the working directory.
        private const string OverridesSampleResource = "Pelbedex.TM1.desktop.overrides.sample.yml";

        // Restricts log output to the level selected by the user (LogLevel), independently of NLog's
        // configuration. Set by ApplyLogLevel; null until then, in which case the default level applies.
        // Static because the configuration it guards is static and shared across instances.
        private static volatile LogLevel _userMinimumLevel;

        /// <summary>
        /// IsRemoteUrl and Url can both be locked by overrides, and ApplyRemoteOnly may set
        /// IsRemoteUrl and blank Url.
        /// </summary>
        public bool IsRemoteUrl { get; set; }
        public string Url { get; set; }
        public string UrlInUse { get; set; }
        public int LocalPortNo { get; set; } = DefaultLocalPortNo;
        /// <summary>
        /// YamlDotNet creates instances through the constructor, so this initialiser also supplies
        /// 250 for a settings file that omits the key.
        /// </summary>
        public int QueryMinimumBatchSize { get; set; } = 250;
        /// <summary>
        /// Like LocalPortNo, its initialiser supplies the default for a settings file that omits
        /// the key.
        /// </summary>
        public int PicklistMaxSize { get; set; } = 100;
        // True when the settings were read from an existing file; defaults to false when the file
        // is missing or unreadable.
        public bool HasSettings { get; private set; }
        /// <summary>
        /// Open treats 0 as missing and replaces it with 4.
        /// </summary>
        public int ConnectionPoolSize { get; set; }
        /// <summary>
        /// For the nullable flags, null means the key was absent from the file. Open replaces null
        /// with a default for most of them and then saves.
        /// </summary>
        public bool? UseAsyncRequest { get; set; }
        public bool? UseBatchRequests { get; set; }
        public bool? RefreshServersRelaunchesWindow { get; set; }
        public bool? ManualCalculation { get; set; }
        public bool? MTCalculation { get; set; }
        public bool? IgnoreTM1RebuildOption { get; set; }
        public bool? CalculateBeforeSave { get; set; }
        public bool? CalculateOnSandboxChange { get; set; }
        public double? ZoomFactor { get; set; }
        public string VirtualConsolidationPrefix { get; set; }
        public string VirtualExpressionPrefix { get; set; }
        public bool? DeleteActiveFormRowsOnUpload { get; set; }
        public bool? ConfirmViewExportLocation { get; set; }
        public bool? DoNotDisplayVersionWarning { get; set; }
        public bool? DBSOnRecalc { get; set; }
        public bool? CalcOverlayMessage { get; set; }
        public bool? DBFuncsReturnKeyErr { get; set; }
        public string AIAPIKey { get; set; }
        public string AIProvider { get; set; }
        public string AIEndpoint { get; set; }
        public string AILLMName { get; set; }
        public int RefreshOnWriteback { get; set; }
        public string BestPracticeCheckBackgroundColour { get; set; }
        public string BestPracticeCheckFontColour { get; set; }
        public string LocaleOverride { get; set; }
        public bool? SupportSubsetsInDBRW { get; set; }
        public string BrowserEngine { get; set; }
        // Chat permission mode, "ask" by default.
        public string Chat_PermissionMode { get; set; } = "ask";

        // Persisted window geometry for the cell audit pane, so it survives restarts.
        // Null until the user has moved / resized the window at least once.
        public double? CellAuditWindowWidth { get; set; }
        public double? CellAuditWindowHeight { get; set; }
        public double? CellAuditWindowLeft { get; set; }
        public double? CellAuditWindowTop { get; set; }

        /// <summary>
        /// Properties marked YamlIgnore are neither read from nor written to the settings file. The
        /// Pulse group, SingleRequestApplicationUpdate and EnableArcAssistant are filled by
        /// ApplyArcSettings from Arc's response, so they hold only in-memory values.
        /// </summary>
        [YamlIgnore]
        public bool? EnablePulseLogging { get; set; } = false;
        [YamlIgnore]
        public string PulseServer { get; set; }
        [YamlIgnore]
        public bool? DeterminePulseAddressFromTM1 { get; set; } = false;
        [YamlIgnore]
        public string TM1AdminServerURLs { get; set; }
        [YamlIgnore]
        public List<string> TM1AdminServers { get; set; }
        [YamlIgnore]
        public bool? UseSSLForPulse { get; set; } = false;
        [YamlIgnore]
        public bool? EnableSimpleTM1SheetCheck { get; set; } = false;
        [YamlIgnore]
        public bool? EnableSheetActivateEvent { get; set; } = true;
        [YamlIgnore]
        public bool? EnableSheetCalculateEvent { get; set; } = true;
        [YamlIgnore]
        public bool? RecalculateFirstSheet { get; set; } = false;
        [YamlIgnore]
        public string UpdateStamp { get; set; }
        [YamlIgnore]
        public int SheetCellSeekMaxRow { get; set; }
        [YamlIgnore]
        public int SheetCellSeekMaxColumn { get; set; }
        [YamlIgnore]
        public bool PulseSendLogs { get; set; }
        [YamlIgnore]
        public bool PulseLogIncludeMdx { get; set; } = true;
        [YamlIgnore]
        public bool? EnableDiagnosticDebug { get; set; } = false;
        [YamlIgnore]
        public string LastSaveAsWorkbookName { get; set; }
        [YamlIgnore]
        public bool? SettingsFileCopiedFromXLLDir { get; set; } = false;
        [YamlIgnore]
        public string IniFilePath { get; set; }
        [YamlIgnore]
        public bool SingleRequestApplicationUpdate { get; set; }
        [YamlIgnore]
        public bool? DisableCellEvaluate { get; set; } = false;
        [YamlIgnore]
        public bool EnableArcAssistant { get; set; }

        /// <summary>
        /// These flags are read only when LogLevel is missing or unrecognised on load. Save
        /// rewrites them from LogLevel, so editing them directly has no lasting effect once
        /// LogLevel is set.
        /// </summary>
        public bool? LogDebugMessages { get; set; } = false;
        public bool? LogTraceMessages { get; set; } = false;
        public bool? LogWarnMessages { get; set; } = false;
        public bool? LogInfoMessages { get; set; } = true;
        public bool? LogErrorMessages { get; set; } = true;
        // User-selected minimum log level (Trace, Debug, Info, Warn or Error), taking precedence over the
        // LogXMessages flags and LegacyLogLevel above. Stored as a string so it round-trips cleanly in YAML.
        public string LogLevel { get; set; }

        // User-saved settings values that an administrator has locked by setting them in the overrides file.
        // Locked values take effect in memory, but are kept out of desktop.settings.yml when it is saved,
        // so the file still describes the user's last choices. Maps the property name to its user value.
        private readonly Dictionary<string, object> _lockedUserValues = new Dictionary<string, object>();

        // Returns true if the named setting is locked by an administrator and cannot be changed by the user.
        public bool IsLocked(string name)
        {
            // Keys are exact property names, so the lookup is case-sensitive. A setting is locked
            // only after its override value converted successfully.
            return _lockedUserValues.ContainsKey(name);
        }

        // Returns true if a settings file exists at the specified path.
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        // Opens a settings file, reading settings overrides from the overrides file in the same
        // directory (whether or not desktop.settings.yml exists yet). Returns reasonable default
        // values if there is no settings file.
        public static Settings Open(string path)
        {
            // These defaults survive only when no file exists, or when reading or deserialising it
            // throws. A successful read replaces the whole object.
            var settings = new Settings
            {
                IsRemoteUrl = false,
                Url = DefaultEmbeddedServerUrl,
                QueryMinimumBatchSize = 250,
                PicklistMaxSize = 100,
                LocalPortNo = DefaultLocalPortNo,
                UseAsyncRequest = false,
                UseBatchRequests = false,
                RefreshServersRelaunchesWindow = false,
                ManualCalculation = true,
                MTCalculation = true,
                IgnoreTM1RebuildOption = true,
                CalculateBeforeSave = false,
                CalculateOnSandboxChange = true,
                PulseServer = "http://localhost:8099",
                EnableSimpleTM1SheetCheck = false,
                RecalculateFirstSheet = false,
                SheetCellSeekMaxRow = 50,
                SheetCellSeekMaxColumn = 50,
                DeterminePulseAddressFromTM1 = false,
                UpdateStamp = "",
                UseSSLForPulse = false,
                DisableCellEvaluate = false,
                PulseSendLogs = false,
                PulseLogIncludeMdx = true,
                EnableSheetActivateEvent = true,
                EnableSheetCalculateEvent = true,
                EnableDiagnosticDebug = false,
                DeleteActiveFormRowsOnUpload = true,
                ConfirmViewExportLocation = true,
                DoNotDisplayVersionWarning = true,
                DBSOnRecalc = false,
                CalcOverlayMessage = true,
                EnablePulseLogging = false,
                RefreshOnWriteback = 0,
                BestPracticeCheckBackgroundColour = "#FF0000",
                BestPracticeCheckFontColour = "#FFFFFF",
                SupportSubsetsInDBRW = true
            };

            // Set whenever a value is filled in or LogLevel has to be derived, so the completed
            // settings are written back at the end of Open.
            var hasMissingSettings = false;

            if (File.Exists(path))
            {
                try
                {
                    var yaml = File.ReadAllText(path);
                    // IgnoreUnmatchedProperties lets a file that has keys with no matching
                    // property load without error.
                    var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                    // Deserialisation builds a new Settings, so keys absent from the file take the
                    // property initialisers or type defaults, not the defaults above. The checks
                    // below restore the listed ones.
                    settings = deserializer.Deserialize<Settings>(yaml) ?? settings;
                    // Reached only after a successful read. If the read fails, HasSettings stays
                    // false and Open later saves the defaults to this same path.
                    settings.HasSettings = true;

                    // ConnectionPoolSize has no null state, so 0 stands for missing; an explicit 0
                    // in the file also becomes 4.
                    if (settings.ConnectionPoolSize == 0)
                    {
                        settings.ConnectionPoolSize = 4;
                        hasMissingSettings = true;
                    }

                    // Each null check fills a flag missing from the file, and the value chosen
                    // here is what the closing Save writes out.
                    if (settings.UseAsyncRequest == null)
                    {
                        settings.UseAsyncRequest = false;
                        hasMissingSettings = true;
                    }
                    if (settings.UseBatchRequests == null)
                    {
                        settings.UseBatchRequests = false;
                        hasMissingSettings = true;
                    }

                    if (settings.RefreshServersRelaunchesWindow == null)
                    {
                        settings.RefreshServersRelaunchesWindow = false;
                        hasMissingSettings = true;
                    }

                    if (settings.ManualCalculation == null)
                    {
                        settings.ManualCalculation = true;
                        hasMissingSettings = true;
                    }
                    if (settings.MTCalculation == null)
                    {
                        settings.MTCalculation = true;
                        hasMissingSettings = true;
                    }
                    if (settings.IgnoreTM1RebuildOption == null)
                    {
                        settings.IgnoreTM1RebuildOption = true;
                        hasMissingSettings = true;
                    }
                    if (settings.SupportSubsetsInDBRW == null)
                    {
                        settings.SupportSubsetsInDBRW = true;
                        hasMissingSettings = true;
                    }
                    if (settings.CalculateBeforeSave == null)
                    {
                        settings.CalculateBeforeSave = false;
                        hasMissingSettings = true;
                    }
                    if (settings.CalculateOnSandboxChange == null)
                    {
                        settings.CalculateOnSandboxChange = true;
                        hasMissingSettings = true;
                    }
                    if (settings.DeleteActiveFormRowsOnUpload == null)
                    {
                        settings.DeleteActiveFormRowsOnUpload = true;
                        hasMissingSettings = true;
                    }
                    if (settings.ConfirmViewExportLocation == null)
                    {
                        settings.ConfirmViewExportLocation = true;
                        hasMissingSettings = true;
                    }
                    if (settings.DoNotDisplayVersionWarning == null)
                    {
                        settings.DoNotDisplayVersionWarning = true;
                        hasMissingSettings = true;
                    }
                    if (settings.DBSOnRecalc == null)
                    {
                        settings.DBSOnRecalc = false;
                        hasMissingSettings = true;
                    }
                    if (settings.CalcOverlayMessage == null)
                    {
                        settings.CalcOverlayMessage = true;
                        hasMissingSettings = true;
                    }

                    if (settings.DBFuncsReturnKeyErr == null) {
                        settings.DBFuncsReturnKeyErr = false;
                        hasMissingSettings = true;
                    }
                }
                catch (Exception ex)
                {
                    // return default values if cannot read from an existing file
                    _logger.Error(ex, "Could not read settings file {0}", path);
                }
            }

            // Resolve the minimum log level. An explicit LogLevel wins; otherwise it is derived from the
            // legacy LogXMessages flags so settings files written by older versions still work, and is
            // persisted on the next save so the explicit setting is used from then on.
            var resolvedLogLevel = NormalizeLogLevel(settings.LogLevel);
            // Example: a file with no LogLevel but LogDebugMessages true yields "Debug". An
            // unrecognised value such as "Verbose" also falls back here, and the derived name then
            // replaces it.
            if (resolvedLogLevel == null)
            {
                resolvedLogLevel = settings.LegacyLogLevel();
                hasMissingSettings = true;
            }
            settings.LogLevel = resolvedLogLevel;

            // Prepare a sample of the available overrides, written alongside the user's settings file
            // so administrators always have an up-to-date reference to copy from.
            var settingsDirectory = Path.GetDirectoryName(path);
            // Runs on every Open, even before any settings file exists, so the sample sits next to
            // the settings path from the first start.
            WriteOverridesSample(Path.Combine(settingsDirectory, OverridesSampleFileName));

            // Apply administrator overrides, so locked settings win over the user's own values.
            settings.ApplyOverrides(Path.Combine(settingsDirectory, OverridesFileName));

            // Runs after ApplyOverrides, so an administrator-locked Url is the one queried.
            // Everything Arc supplies lands in YamlIgnore properties and never reaches the file.
            settings.RefreshFromArc(settings.Url);

            // Save writes the user values rather than overridden ones, so this save never stores
            // an administrator's value.
            if (hasMissingSettings || !settings.HasSettings)
            {
                settings.Save(path);
            }
            return settings;
        }

        /// <summary>
        /// Fetches settings with a blocking GET on _api/settings?audience=slice at arcUrl and
        /// overlays them through ApplyArcSettings. Every failure, including the exception raised
        /// for a non-success status, ends in the catch below. The method therefore never throws and
        /// leaves current values as they were. Failures are logged at Warn only when IsRemoteUrl is
        /// true, otherwise at Debug.
        /// </summary>
        public void RefreshFromArc(string arcUrl)
        {
            try
            {
                var restClient = new RestClient(arcUrl);
                _logger.Debug("RefreshFromArc: RestClient created for {0}", arcUrl);

                _logger.Debug("RefreshFromArc: requesting settings from Arc API {0}", "_api/settings?audience=slice");
                var request = new RestRequest("_api/settings?audience=slice", Method.GET);
                var responseTask = restClient.ExecuteAsync(request);
                // Wait blocks the calling thread, so Open does not return until this request
                // completes or fails.
                responseTask.Wait();
                var response = responseTask.Result;
                _logger.Debug("RefreshFromArc: settings response received from {0}: status {1}, successful: {2}", arcUrl, response.StatusCode, response.IsSuccessful);

                if (!response.IsSuccessful)
                {
                    string message = "Error retrieving settings response from Arc.";
                    _logger.Log(IsRemoteUrl ? NLog.LogLevel.Warn : NLog.LogLevel.Debug, "RefreshFromArc: settings request to {0} failed with status {1}: {2}", arcUrl, response.StatusCode, response.ErrorMessage);
                    // Thrown only to reach the catch below, which logs the failure again with the
                    // exception attached.
                    throw new System.ApplicationException(message, response.ErrorException);
                }

                _logger.Debug("RefreshFromArc: deserializing settings response, content length {0}", response.Content?.Length ?? 0);
                // Empty or null content leaves nothing to apply. Either this call or
                // ApplyArcSettings then throws, and the catch keeps the current values.
                var arcSettings = JsonConvert.DeserializeObject<ArcSettings>(response.Content);
                ApplyArcSettings(arcSettings);
            }
            catch (Exception ex)
            {
                _logger.Log(IsRemoteUrl ? NLog.LogLevel.Warn : NLog.LogLevel.Debug,
                    ex,
                    "Could not read settings from Arc at {0}, current values are kept",
                    arcUrl);
            }
        }

        /// <summary>
        /// Names the only properties the overrides file may set. Each must match a public property
        /// name exactly, because ApplyOverrides looks it up with GetProperty. Each is typed string,
        /// bool, bool? or int, which are the types TryConvertOverride can produce.
        /// </summary>
        public static readonly IReadOnlyList<string> LockableSettings = new[]
        {
            "IsRemoteUrl",
            "Url",
            "UseBatchRequests",
            "UseAsyncRequest",
            "RefreshServersRelaunchesWindow",
            "PicklistMaxSize",
            "CalculateOnSandboxChange",
            "ManualCalculation",
            "MTCalculation",
            "CalculateBeforeSave",
            "VirtualExpressionPrefix",
            "VirtualConsolidationPrefix",
            "DeleteActiveFormRowsOnUpload",
            "ConfirmViewExportLocation",
            "IgnoreTM1RebuildOption",
            "DoNotDisplayVersionWarning",
            "DBFuncsReturnKeyErr",
            "AIAPIKey",
            "DBSOnRecalc",
            "RefreshOnWriteback",
            "BestPracticeCheckBackgroundColour",
            "BestPracticeCheckFontColour",
            "LocaleOverride",
            "QueryMinimumBatchSize",
            "SupportSubsetsInDBRW",
            "CalcOverlayMessage",
            "Chat_PermissionMode",
            "LogLevel",
        };

        // Applies overrides supplied in the overrides file at the specified path. Every setting from
        // the file is applied, and its saved user value is locked so that it cannot be changed by the
        // user and is never persisted back to desktop.settings.yml.
        // A missing or unreadable overrides file is not an error: it simply means no overrides are
        // applied; settings on a valid file are still applied even if other settings on it are unknown
        // or cannot be converted to their type, which are ignored with a warning.
        public void ApplyOverrides(string overridesPath)
        {
            // No code here removes an entry from _lockedUserValues, so locks taken by an earlier
            // call stay in place when the file is missing.
            if (!File.Exists(overridesPath))
            {
                return;
            }

            Dictionary<string, object> overrides;
            try
            {
                var yaml = File.ReadAllText(overridesPath);
                // Deserialising to a dictionary of objects gives plain scalars as strings. Nested
                // mappings or sequences arrive as other objects, which TryConvertOverride rejects.
                var deserializer = new DeserializerBuilder().Build();
                overrides = deserializer.Deserialize<Dictionary<string, object>>(yaml);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not read settings overrides from {0}, no settings are locked", overridesPath);
                return;
            }

            // An empty overrides file deserialises to null and locks nothing.
            if (overrides == null)
            {
                return;
            }

            foreach (var entry in overrides)
            {
                // Contains uses the default ordinal comparison. Example: "manualcalculation" is
                // rejected, and the warning suggests "ManualCalculation".
                if (!LockableSettings.Contains(entry.Key))
                {
                    // Suggest the matching setting if the issue was just an incorrect case.
                    var caseMatch = LockableSettings.FirstOrDefault(x => string.Equals(x, entry.Key, StringComparison.OrdinalIgnoreCase));
                    _logger.Warn("Ignoring unknown setting {0} in {1}{2}", entry.Key, overridesPath,
                        caseMatch == null ? "" : $". Names are case-sensitive: did you mean {caseMatch}?");
                    continue;
                }

                // Not null here, because every name in LockableSettings is a public property of
                // Settings.
                var property = typeof(Settings).GetProperty(entry.Key);
                object value;
                // Example: "PicklistMaxSize: 1,000" fails the invariant integer parse and is
                // skipped, so that setting stays unlocked and editable.
                if (!TryConvertOverride(property.PropertyType, entry.Value, out value))
                {
                    _logger.Warn("Ignoring setting {0} in {1}: '{2}' is not a valid {3} value",
                        entry.Key, overridesPath, entry.Value, (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType).Name);
                    continue;
                }

                // TryConvertOverride accepts any string for LogLevel, so it is checked again here.
                // Example: "warn" is stored as "Warn".
                if (entry.Key == nameof(LogLevel))
                {
                    // The overlay requires one of the supported case-insensitive values.
                    value = NormalizeLogLevel((string)value);
                    if (value == null)
                    {
                        _logger.Warn("Ignoring setting LogLevel in {0}: '{1}' is not one of {2}", overridesPath, entry.Value, string.Join(", ", LogLevels));
                        continue;
                    }
                }

                // Remember the user's value the first time a locked setting is overridden, so that
                // leaving the override in place does not wipe the user's own choice on the next save.
                if (!_lockedUserValues.ContainsKey(entry.Key))
                {
                    // Only the first override of a key records a value. Applying overrides again
                    // therefore keeps the user's original choice rather than the previous
                    // override.
                    _lockedUserValues[entry.Key] = property.GetValue(this);
                }
                // ApplyOverrides does not call ApplyLogLevel, so a locked LogLevel reaches NLog
                // only when ApplyLogLevel runs afterwards.
                property.SetValue(this, value);
            }

            if (_lockedUserValues.Count > 0)
            {
                // Lists every locked key, including those locked by earlier calls.
                _logger.Info("Settings locked by {0}: {1}", overridesPath, string.Join(", ", _lockedUserValues.Keys));
            }
        }

        // Converts a raw value read from the YAML overrides file into the type of the setting it
        // overrides. String-typed YAML scalars are expected, matching the string form used in
        // desktop.settings.yml; numeric and boolean settings are parsed from them. Enums are not
        // (currently) settable via the overrides file.
        private static bool TryConvertOverride(Type type, object raw, out object value)
        {
            // value stays null on every false return.
            value = null;
            var text = raw as string;
            // A non-string YAML value, such as a nested mapping, fails here and the setting is
            // skipped.
            if (text == null)
            {
                return false;
            }

            // Unwraps bool? to bool, so nullable flags use the same parse as plain ones.
            var target = Nullable.GetUnderlyingType(type) ?? type;

            if (target == typeof(string))
            {
                value = text;
                return true;
            }
            if (target == typeof(bool))
            {
                bool b;
                // bool.TryParse accepts "true" or "false" in any letter case and rejects forms
                // such as "yes" or "1".
                if (bool.TryParse(text, out b))
                {
                    value = b;
                    return true;
                }
            }
            else if (target == typeof(int))
            {
                int i;
                // Invariant culture with NumberStyles.Integer allows a leading sign and
                // surrounding whitespace, but not thousands separators or decimals.
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    value = i;
                    return true;
                }
            }

            // Any other target type, or a failed parse, ends here.
            return false;
        }

        // Returns the content of the embedded sample overrides file.
        public static string OverridesSample()
        {
            // If the resource is not embedded, the stream is null and the StreamReader constructor
            // throws; WriteOverridesSample catches and logs this.
            using (var stream = typeof(Settings).Assembly.GetManifestResourceStream(OverridesSampleResource))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Writes the sample overrides file, overwriting any previous version. Failures are logged
        // but never block startup, as the sample is never read.
        // The file is only rewritten when its content has changed, to avoid needless disk churn.
        private static void WriteOverridesSample(string samplePath)
        {
            try
            {
                var sample = OverridesSample();
                // Compares the whole contents as strings, so any edit made to the sample on disk
                // is replaced by the embedded copy at the next Open.
                if (!File.Exists(samplePath) || File.ReadAllText(samplePath) != sample)
                {
                    File.WriteAllText(samplePath, sample);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not write settings overrides sample to {0}", samplePath);
            }
        }

        // Overlays the settings received from Arc onto this instance. Pulse settings are only
        // applied when Arc sends them; otherwise they keep their current values.
        internal void ApplyArcSettings(ArcSettings arcSettings)
        {
            // arcSettings itself must not be null; only SlicePulseLogging is checked. When
            // SlicePulseLogging is present, every Pulse property below is replaced.
            if (arcSettings.SlicePulseLogging != null)
            {
                EnablePulseLogging = arcSettings.SlicePulseLogging.Enabled;
                PulseServer = arcSettings.SlicePulseLogging.PulseURL;
                UpdateStamp = arcSettings.SlicePulseLogging.UpdateStamp;
                SheetCellSeekMaxRow = arcSettings.SlicePulseLogging.SheetCellSeekMaxRow;
                SheetCellSeekMaxColumn = arcSettings.SlicePulseLogging.SheetCellSeekMaxCol;
                EnableSimpleTM1SheetCheck = arcSettings.SlicePulseLogging.EnableSimpleTM1SheetCheck;
                RecalculateFirstSheet = arcSettings.SlicePulseLogging.RecalculateFirstSheet;
                // Missing SendLogs and LogIncludeMdx fall back to false and true, matching the
                // property initialisers.
                PulseSendLogs = arcSettings.SlicePulseLogging.SendLogs ?? false;
                PulseLogIncludeMdx = arcSettings.SlicePulseLogging.LogIncludeMdx ?? true;
                _logger.Debug("ApplyArcSettings: Pulse log shipping: {0}, include MDX: {1}", PulseSendLogs, PulseLogIncludeMdx);
            }

            // Assigned on every call, whether or not Pulse settings were sent.
            SingleRequestApplicationUpdate = arcSettings.SingleRequestApplicationUpdate;
            EnableArcAssistant = arcSettings.EnableArcAssistant ?? false;
            _logger.Debug("ApplyArcSettings: Arc Assistant enabled: {0}", EnableArcAssistant);
        }

        // Configures the client for Arc-only mode. A remote URL already on file is kept; only an
        // embedded-server URL left by a previous run is blanked. Returns true when this changed
        // IsRemoteUrl or when the URL on file is not a valid Arc URL.
        public bool ApplyRemoteOnly()
        {
            // Changes are made in memory only; this method does not save.
            var changed = false;
            // When IsRemoteUrl is already true, nothing changes and the result depends only on
            // whether Url is a valid Arc URL.
            if (!IsRemoteUrl)
            {
                IsRemoteUrl = true;
                changed = true;
                if (IsEmbeddedServerUrl(Url))
                {
                    Url = "";
                }
            }

            // Also if an invalid remote URL on file; the failure decision is made in one place.
            return changed || !IsValidArcUrl(Url);
        }

        // Remote-only mode requires an absolute http/https URL with a host.
        public static bool IsValidArcUrl(string url)
        {
            // The URL is trimmed before parsing, so surrounding spaces are accepted. Blank
            // strings, relative strings and schemes other than http or https, such as ftp, return
            // false.
            Uri uri;
            return !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(uri.Host);
        }

        // True when the URL points at the embedded cube4 server on either the configured local port
        // or the default one.
        private bool IsEmbeddedServerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            // Matching ignores case, surrounding whitespace and trailing slashes. Other spellings
            // of the local host, such as an IP address, do not match.
            var candidate = url.Trim().TrimEnd('/');
            // A non-positive LocalPortNo falls back to 7070, and both comparisons then test the
            // same URL.
            var port = LocalPortNo > 0 ? LocalPortNo : DefaultLocalPortNo;
            return string.Equals(candidate, "http://localhost:" + port, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, DefaultEmbeddedServerUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the user's values to path as YAML, then passes this instance, with overrides in
        /// effect, to Instances.UpdateSettings. The two steps sit in separate try blocks, so a
        /// failed file write still updates instances, and neither failure reaches the caller.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Save the user's own values: locked (overridden) settings are excluded so that the
                // settings file never contains the value supplied by an administrator.
                var settings = WithUserValues();
                // Keep the legacy LogXMessages flags in step with the user's chosen LogLevel, so a
                // settings file remains usable by versions that predate LogLevel.
                settings.SetLegacyLogFlags();
                // A default Serializer writes public properties and leaves out those marked
                // YamlIgnore.
                var serializer = new Serializer();
                var yaml = serializer.Serialize(settings);
                File.WriteAllText(path, yaml);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not save settings to {0}", path);
            }

            try
            { // Save the user settings on all instances.
                // Receives this instance, not the saved copy, so instances see the locked values.
                Instances.UpdateSettings(this);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Save: could not update settings on instances");
            }
        }

        // Returns a copy of the settings to be saved to the settings file, with any values an
        // administrator has locked (and hence overridden) replaced by the user's own value, so
        // that locked values are never written back out by the user.
        private Settings WithUserValues()
        {
            if (_lockedUserValues.Count == 0)
            {
                // With nothing locked, the live instance itself is returned, so Save's
                // SetLegacyLogFlags updates this instance's flags as well.
                return this;
            }

            // A shallow copy. Replacing property values affects only the copy, but reference
            // members such as TM1AdminServers and _lockedUserValues stay shared with this
            // instance.
            var copy = (Settings)MemberwiseClone();
            foreach (var entry in _lockedUserValues)
            {
                // Example: an override sets ManualCalculation to false while the user had true.
                // The copy gets true back, so the file keeps true while the live setting stays
                // false.
                typeof(Settings).GetProperty(entry.Key).SetValue(copy, entry.Value);
            }
            return copy;
        }

        // Returns the canonical name of a valid log level ("Trace", "Debug", "Info", "Warn" or "Error"),
        // matched case-insensitively, or null if the input is not a recognised level.
        public static string NormalizeLogLevel(string level)
        {
            // Example: "ERROR" returns "Error"; null or "Verbose" returns null, since no entry
            // equals them.
            return LogLevels.FirstOrDefault(x => string.Equals(x, level, StringComparison.OrdinalIgnoreCase));
        }

        // Derives a minimum log level from the legacy LogXMessages flags, for settings files written by
        // versions that predate LogLevel: the least enabled flag wins, Error if none is enabled.
        private string LegacyLogLevel()
        {
            var flags = new[] { LogTraceMessages, LogDebugMessages, LogInfoMessages, LogWarnMessages, LogErrorMessages };
            // The flags follow the order of LogLevels, so the index of the first true flag maps
            // directly to a level name; null and false both count as off. Example: with only Info
            // and Error set, the index is 2, giving "Info".
            var index = Array.FindIndex(flags, x => x == true);
            return index >= 0 ? LogLevels[index] : "Error";
        }

        // Keeps the legacy LogXMessages flags consistent with the chosen minimum level, so that settings
        // files remain readable by versions that predate LogLevel.
        private void SetLegacyLogFlags()
        {
            // Example: "Warn" gives 3, which clears Trace, Debug and Info and sets Warn and Error.
            // A value not in LogLevels gives -1, which sets every flag.
            var minimum = LogLevels.ToList().IndexOf(LogLevel ?? DefaultLogLevel);
            LogTraceMessages = minimum <= 0;
            LogDebugMessages = minimum <= 1;
            LogInfoMessages = minimum <= 2;
            LogWarnMessages = minimum <= 3;
            LogErrorMessages = true;
        }

        // Applies the user's LogLevel: records it as the user minimum and enables the NLog rules from
        // that level up to Error, disabling the levels below it. Called on load and when the log level changes.
        public void ApplyLogLevel()
        {
            // LogLevel must be a name NLog recognises, or FromString throws. Open and
            // ApplyOverrides store only names taken from LogLevels.
            var level = NLog.LogLevel.FromString(LogLevel ?? DefaultLogLevel);
            // Recorded before the rules change, so IsUserLogLevelEnabled filters at the new level
            // from this point on.
            _userMinimumLevel = level;

            foreach (var rule in NLog.LogManager.Configuration.LoggingRules)
            {
                // Walks Trace through Error and leaves Fatal as each rule has it. Example: for
                // Warn, Trace, Debug and Info are disabled and Warn and Error enabled on every
                // rule, whatever levels the NLog configuration gave it.
                for (int ordinal = NLog.LogLevel.Trace.Ordinal; ordinal <= NLog.LogLevel.Error.Ordinal; ordinal++)
                {
                    var ruleLevel = NLog.LogLevel.FromOrdinal(ordinal);
                    if (ruleLevel >= level)
                    {
                        rule.EnableLoggingForLevel(ruleLevel);
                    }
                    else
                    {
                        rule.DisableLoggingForLevel(ruleLevel);
                    }
                }
            }

            // Makes loggers that already exist pick up the changed rules; without this they keep
            // their earlier level checks.
            NLog.LogManager.ReconfigExistingLoggers();
        }

        // The minimum level permitted by the user's LogLevel; defaults to DefaultLogLevel until
        // ApplyLogLevel has been called.
        public static NLog.LogLevel UserMinimumLevel => _userMinimumLevel ?? NLog.LogLevel.FromString(DefaultLogLevel);

        // Whether a message at the level is wanted: enabled by NLog and at or above the user's minimum.
        // Fatal is always permitted.
        public static bool IsUserLogLevelEnabled(NLog.ILogger logger, NLog.LogLevel level)
        {
            if (!logger.IsEnabled(level))
            {
                return false;
            }

            var minimum = _userMinimumLevel;
            // Before ApplyLogLevel the minimum is null and only NLog decides, although
            // UserMinimumLevel already reports Info. Example: with minimum Warn, an Info message
            // is refused even when NLog enables it.
            return minimum == null || level == NLog.LogLevel.Fatal || level >= minimum;
        }
    }
}
