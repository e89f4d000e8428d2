/*
 * Event data that pairs a Request with its Response.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class RequestCompleteEventArgs : EventArgs
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
    }
}
