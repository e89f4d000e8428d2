/*
 * Holds one server error log file: its file name and its whole content as text.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class ErrorLogFile
    {
        /// <summary>
        /// Name of the file
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Text representation of file content
        /// </summary>
        public string Content { get; set; }
    }
}
