/*
 * Describes an HTTP request whose URL is fixed at construction and whose header collection starts
 * empty.
 */
using System.Collections.Specialized;

namespace Pelbedex.TM1.UI
{
    public class Request
    {
        public Request(string url)
        {
            this.Url = url;
            this.Headers = new NameValueCollection();
        }

        public string Url { get; private set; }
        public NameValueCollection Headers { get; set; }
    }
}
