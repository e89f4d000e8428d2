/*
 * Numeric outcomes of running a process; each member pins its integer value explicitly.
 */
namespace Pelbedex.TM1.API
{
    public enum ProcessExecuteStatusCode
    {
        CompletedSuccessfully = 0,
        Aborted = 1,
        HasMinorErrors = 2,
        QuitCalled = 3,
        CompletedWithMessages = 4,
        RollbackCalled = 5,
    }
}
