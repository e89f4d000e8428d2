/*
 * Details of the hosting Excel session, sent in the session context header. The add-in that hosts
 * the library fills in the Excel fields.
 */
namespace Pelbedex.TM1.API
{
    public class ExcelInfo
    {
        public bool DetailedSliceContextInfo { get; set; }

        public string SliceVersion { get; set; }

        public string Version { get; set; }

        public string Bitness { get; set; }

        public string ActiveWorkbookName { get; set; }

        public string ActiveWorksheetName { get; set; }
    }
}
