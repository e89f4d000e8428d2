/*
 * Outcome of a process run: its status code and error log file.
 */
namespace Pelbedex.TM1.API
{
    public class ProcessExecuteResult
    {
        public ProcessExecuteStatusCode ProcessExecuteStatusCode { get; set; }
        public ErrorLogFile ErrorLogFile { get; set; }
    }
}
