/*
 * Holds an error's code and message, both kept as plain strings.
 */
namespace Pelbedex.TM1.API
{
    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
