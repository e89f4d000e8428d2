/*
 * Builds the interface text for one language from JSON files embedded in the assembly.
 * LoadTranslations reads the file named by the language's two-letter prefix and the English file,
 * then MergeTranslations fills every missing or blank entry of the first from the second. Any
 * failure along the way falls back to English alone. Translate is the shape both files are read
 * into: plain strings for labels and untyped objects for the help entries.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace Pelbedex.TM1.UI.Translations
{
    /// <summary>
    /// Each property maps to the key in its JsonProperty attribute. A key absent from a file leaves
    /// the property null, which the merge treats as missing.
    /// </summary>
    public class Translate
    {
        [JsonProperty("SERVERS")]
        public string Servers { get; set; }
        [JsonProperty("SERVER_EXPLORER")]
        public string ServerExplorer { get; set; }
        [JsonProperty("REFRESH_SERVERS")]
        public string RefreshServers { get; set; }
        [JsonProperty("UPLOAD_REPORT")]
        public string UploadReport { get; set; }
        [JsonProperty("CALCULATION")]
        public string Calculation { get; set; }
        [JsonProperty("REFRESH_SHEET")]
        public string RefreshSheet { get; set; }
        [JsonProperty("CALCULATE_SHEET")]
        public string CalculateSheet { get; set; }
        [JsonProperty("REBUILD_SHEET")]
        public string RebuildSheet { get; set; }
        [JsonProperty("REBUILD_ACTIVE_FORM")]
        public string RebuildActiveForm { get; set; }
        [JsonProperty("REFRESH_BOOK")]
        public string RefreshBook { get; set; }
        [JsonProperty("CALCULATE_ALL_SHEETS")]
        public string CalculateAllSheets { get; set; }
        [JsonProperty("REBUILD_BOOK")]
        public string RebuildBook { get; set; }
        [JsonProperty("REBUILD_ALL_FORMS")]
        public string RebuildAllForms { get; set; }
        [JsonProperty("EDIT")]
        public string Edit { get; set; }
        [JsonProperty("REPORT_BURSTER")]
        public string ReportBurster { get; set; }
        [JsonProperty("PASTE_RANGE")]
        public string PasteRange { get; set; }
        [JsonProperty("DBS_SEND")]
        public string DbsSend { get; set; }
        [JsonProperty("CONVERT_FUNCTIONS")]
        public string ConvertFunctions { get; set; }
        [JsonProperty("DELETE_AF_ROWS")]
        public string DeleteAfRows { get; set; }
        [JsonProperty("WORKSHEET")]
        public string Worksheet { get; set; }
        [JsonProperty("WORKBOOK")]
        public string Workbook { get; set; }
        [JsonProperty("TOGGLE_AF_FORMAT")]
        public string ToggleAfFormat { get; set; }
        [JsonProperty("BUTTONS")]
        public string Buttons { get; set; }
        [JsonProperty("ADD_BUTTON")]
        public string AddButton { get; set; }
        [JsonProperty("ALL_BUTTONS")]
        public string AllButtons { get; set; }
        [JsonProperty("CONVERT_BUTTONS")]
        public string ConvertButtons { get; set; }
        [JsonProperty("COPY_BUTTON")]
        public string CopyButton { get; set; }
        [JsonProperty("SANDBOX")]
        public string Sandbox { get; set; }
        [JsonProperty("ADD_SANDBOX")]
        public string AddSandbox { get; set; }
        [JsonProperty("DELETE_SANDBOX")]
        public string DeleteSandbox { get; set; }
        [JsonProperty("MERGE_SANDBOX")]
        public string MergeSandbox { get; set; }
        [JsonProperty("RESET_SANDBOX")]
        public string ResetSandbox { get; set; }
        [JsonProperty("AUDIT")]
        public string Audit { get; set; }
        [JsonProperty("AUDIT_SUPERTIP")]
        public string AuditSupertip { get; set; }
        [JsonProperty("HIGHLIGHT_BEST_PRACTICES")]
        public string HighlightBestPractices { get; set; }
        [JsonProperty("SETTINGS")]
        public string Settings { get; set; }
        [JsonProperty("LOGS")]
        public string Logs { get; set; }
        [JsonProperty("ABOUT")]
        public string About { get; set; }
        [JsonProperty("DATA_SPREAD")]
        public string DataSpread { get; set; }
        [JsonProperty("CONVERT")]
        public string Convert { get; set; }
        [JsonProperty("CONVERT_BOOK")]
        public string ConvertBook { get; set; }
        [JsonProperty("EDITION")]
        public string Edition { get; set; }

        #region Help
        /// <summary>
        /// Typed as object so each help entry keeps whatever JSON structure the file gives it. The
        /// merge checks these entries only for null, not for blank text.
        /// </summary>
        [JsonProperty("ACTIVE_FORM")]
        public Object ActiveForm { get; set; }
        [JsonProperty("INSERT_FORM")]
        public Object InsertForm { get; set; }
        [JsonProperty("ACTIVE_FORM_DYNAMIC_COLUMNS")]
        public Object ActiveFormDynamicColumns { get; set; }
        [JsonProperty("MDX_FORM")]
        public Object MDXForm { get; set; }
        [JsonProperty("ACTIVE_FORM_SECTION")]
        public Object ActiveFormSection { get; set; }
        [JsonProperty("CROSS_DRILL")]
        public Object CrossDrill { get; set; }
        [JsonProperty("DRILL_THROUGH")]
        public Object DrillThrough { get; set; }
        [JsonProperty("RECALC_SELECTED_RANGE")]
        public Object RecalcSelectedRange { get; set; }
        [JsonProperty("COPY_UNFORMATTED_VALUES")]
        public Object CopyUnformattedValues { get; set; }
        [JsonProperty("CELL_AUDIT")]
        public Object CellAudit { get; set; }
        [JsonProperty("ANNOTATIONS")]
        public Object Annotations { get; set; }
        [JsonProperty("TRACE_RULES")]
        public Object TraceRules { get; set; }

        #endregion
    }

    public static class TranslationService
    {
        /// <summary>
        /// Only the first two characters of languageName choose the file, so "de-DE" and "de-AT"
        /// both read translate-de.json. The catch returns the English file unmerged when the name
        /// is shorter than two characters, the localized resource is missing or its JSON cannot be
        /// parsed. If the English resource is missing too, the exception from that second load
        /// leaves this method.
        /// </summary>
        public static Translate LoadTranslations(string languageName)
        {
            try
            {
                //embedded resource path
                var resourceName = $"Pelbedex.TM1.UI.Resources.translate-{languageName.Substring(0, 2)}.json";

                //load localized file
                var localizedTranslate = LoadFromResource(resourceName);

                //load default file
                var defaultTranslate = LoadFromResource("Pelbedex.TM1.UI.Resources.translate-en.json");

                //merge translations (fallback is default translations)
                return MergeTranslations(localizedTranslate, defaultTranslate);
            }
            catch
            {
                return LoadFromResource("Pelbedex.TM1.UI.Resources.translate-en.json");
            }
        }

        /// <summary>
        /// The name must match the manifest resource name exactly, including the namespace prefix.
        /// A missing resource becomes a FileNotFoundException rather than a null result, which is
        /// what lets the caller's catch handle the fallback.
        /// </summary>
        private static Translate LoadFromResource(string resourcePath)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource '{resourcePath}' not found.");
                }

                using (var reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<Translate>(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Fills the localized object in place and returns that same instance, so English values
        /// are copied into it rather than into a new object. If either side is null, the other is
        /// returned unchanged.
        /// </summary>
        private static Translate MergeTranslations(Translate localized, Translate fallback)
        {
            if (localized == null)
            {
                return fallback;
            }

            if (fallback == null)
            {
                return localized;
            }            

            //get all properties of translastion class
            var properties = typeof(Translate).GetProperties();

            // Only properties with both a getter and a setter are merged, and every property on
            // Translate has both.
            foreach (var property in properties)
            {
                //check if property can be read and written
                if (property.CanRead && property.CanWrite)
                {
                    //get value from localized file
                    var localizedValue = property.GetValue(localized);

                    //if localized value is null or empty, use fallback value
                    if (localizedValue == null || (localizedValue is string && string.IsNullOrWhiteSpace(localizedValue.ToString())))
                    {
                        var fallbackValue = property.GetValue(fallback);
                        property.SetValue(localized, fallbackValue); // setting fallback value in the localized object
                    }
                }
            }

            return localized;
        }        
    }
}
