/*
 * Loads UI label text from JSON files embedded in the assembly and fills gaps in a localized set
 * from the English set. TranslationService picks the resource by the first two letters of a
 * language name and reads both that resource and the English one into Translate objects. It then
 * copies an English value into every property that the localized set leaves null or blank. Any
 * failure on the localized path falls back to the English set alone. Translate maps each JSON key
 * to a property through JsonProperty, with plain strings for most labels and untyped values for
 * the rest.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.UI.Translations
{
    /// <summary>
    /// Keys missing from a JSON file leave their property null, which MergeTranslations later fills
    /// from the fallback set.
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

        /// <summary>
        /// Properties typed as object take whatever JSON value appears under the key. With
        /// Newtonsoft a nested object arrives as a JObject, and such values are replaced by the
        /// fallback only when they are null.
        /// </summary>
        [JsonProperty("ACTIVE_FORM")]
        public object ActiveForm { get; set; }

        [JsonProperty("INSERT_FORM")]
        public object InsertForm { get; set; }

        [JsonProperty("ACTIVE_FORM_DYNAMIC_COLUMNS")]
        public object ActiveFormDynamicColumns { get; set; }

        [JsonProperty("MDX_FORM")]
        public object MDXForm { get; set; }

        [JsonProperty("ACTIVE_FORM_SECTION")]
        public object ActiveFormSection { get; set; }

        [JsonProperty("CROSS_DRILL")]
        public object CrossDrill { get; set; }

        [JsonProperty("DRILL_THROUGH")]
        public object DrillThrough { get; set; }

        [JsonProperty("RECALC_SELECTED_RANGE")]
        public object RecalcSelectedRange { get; set; }

        [JsonProperty("COPY_UNFORMATTED_VALUES")]
        public object CopyUnformattedValues { get; set; }

        [JsonProperty("CELL_AUDIT")]
        public object CellAudit { get; set; }

        [JsonProperty("ANNOTATIONS")]
        public object Annotations { get; set; }

        [JsonProperty("TRACE_RULES")]
        public object TraceRules { get; set; }
    }

    public static class TranslationService
    {
        public static Translate LoadTranslations(string languageName)
        {
            try
            {
                // The first two characters select the file, so "de-DE" loads translate-de.json. A
                // null or one-character name throws and lands in the catch.
                var localized = LoadFromResource($"Pelbedex.TM1.UI.Resources.translate-{languageName.Substring(0, 2)}.json");
                // The English set is loaded on every call, even when the requested language is
                // English, so the merge has a full source to draw from.
                var fallback = LoadFromResource("Pelbedex.TM1.UI.Resources.translate-en.json");

                return MergeTranslations(localized, fallback);
            }
            catch
            {
                // Any exception above, including a missing localized resource, falls back to the
                // English set alone. A failure here propagates to the caller.
                return LoadFromResource("Pelbedex.TM1.UI.Resources.translate-en.json");
            }
        }

        /// <summary>
        /// Reads the named embedded resource to the end and deserializes it as one Translate
        /// object.
        /// </summary>
        private static Translate LoadFromResource(string resourcePath)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                // GetManifestResourceStream returns null rather than throwing for an unknown name,
                // so this check turns that case into an exception that LoadTranslations catches on
                // the localized path.
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource '{resourcePath}' not found.");
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();
                    return JsonConvert.DeserializeObject<Translate>(result);
                }
            }
        }

        /// <summary>
        /// Fills the localized object in place and returns it. If either side is null, the other is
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

            // Reflection covers every public property of Translate, so a property added to the
            // class is merged with no change here.
            foreach (var prop in typeof(Translate).GetProperties())
            {
                if (prop.CanRead && prop.CanWrite)
                {
                    object localizedValue = prop.GetValue(localized);

                    // A value counts as missing when it is null or a string of only whitespace.
                    // For example, a localized Edit of "  " takes the English Edit, while an empty
                    // non-string value such as an empty JObject is kept.
                    if (localizedValue == null || (localizedValue is string str && string.IsNullOrWhiteSpace(str)))
                    {
                        object fallbackValue = prop.GetValue(fallback);
                        // The fallback's value object is assigned directly, so both Translate
                        // instances then hold the same reference for that property.
                        prop.SetValue(localized, fallbackValue);
                    }
                }
            }

            return localized;
        }
    }
}
