/*
 * Lower-case property names bind one response entry's id, status, body and headers; ResponseBody
 * and ResponseBodyError model an error body with code and message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class Response<T>
    {
        public string id { get; set; }

        public int status { get; set; }

        public T body { get; set; }

        public Dictionary<string, string> headers { get; set; }
    }

    public class ResponseBody
    {
        public ResponseBodyError error { get; set; }
    }

    public class ResponseBodyError
    {
        public string code { get; set; }

        public string message { get; set; }
    }
}
