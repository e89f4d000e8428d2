/*
 * Generic envelope for one response holding an id, numeric status, typed body and headers;
 * ResponseBody and ResponseBodyError model a body that carries an error code and message.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class Response<T>
    {
        public string id { set; get; }
        public int status { set; get; }
        public T body { set; get; }
        public Dictionary<string, string> headers { set; get; }
    }
    public class ResponseBody
    {
        public ResponseBodyError error { set; get; }
    }

    public class ResponseBodyError
    {
        public string code { set; get; }
        public string message { set; get; }
    }
}
