/*
 * Error code and message as carried by an API error reply.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
