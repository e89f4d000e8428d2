/*
 * Describes an HTTP response whose status code is fixed at construction; headers and cookies start
 * as empty collections, not null, so callers can add to them right away.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;

namespace Pelbedex.TM1.UI
{
    public class Response
    {
        public Response(int statusCode)
        {
            this.StatusCode = statusCode;
            this.Headers = new NameValueCollection();
            this.Cookies = new List<Cookie>();
        }
        public NameValueCollection Headers { get; set; }
        public List<Cookie> Cookies { get; set; }
        public int StatusCode { get; private set; }
    }
}
