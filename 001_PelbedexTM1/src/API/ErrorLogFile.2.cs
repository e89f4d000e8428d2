/*
 * Pairs a log file's name with its full text content.
 */
namespace Pelbedex.TM1.API
{
    public class ErrorLogFile
    {
        public string Filename { get; set; }

        public string Content { get; set; }
    }
}
