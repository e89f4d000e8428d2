/*
 * Wraps one Error, matching a payload with an Error key at top.
 */
namespace Pelbedex.TM1.API
{
    public class ErrorResult
    {
        public Error Error { get; set; }
    }
}
