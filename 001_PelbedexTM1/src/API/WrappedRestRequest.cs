/*
 * Wraps a RestSharp request together with a fresh completion source and a new GUID string id, so
 * one party can await the task while another sets the response.
 */
using RestSharp;
using System.Threading.Tasks;

namespace Pelbedex.TM1.API
{
    public class WrappedRestRequest
    {
        public RestRequest Request { get; set; }

        public TaskCompletionSource<IRestResponse> TaskCompletionSource { get; set; }

        public string Id { get; set; }

        public WrappedRestRequest(RestRequest request)
        {
            Request = request;
            TaskCompletionSource = new TaskCompletionSource<IRestResponse>();
            Id = System.Guid.NewGuid().ToString();
        }
    }
}
