/*
 * Wraps an Error for replies that nest it under an "Error" property.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class ErrorResult
    {
        public Error Error { get; set; }
    }
}
