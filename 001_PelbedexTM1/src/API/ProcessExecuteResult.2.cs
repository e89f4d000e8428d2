/*
 * Outcome of running a process: a status code and the related error log file.
 */
namespace Pelbedex.TM1.API
{
    public class ProcessExecuteResult
    {
        public ProcessExecuteStatusCode ProcessExecuteStatusCode { get; set; }
        public ErrorLogFile ErrorLogFile { get; set; }
    }
}
