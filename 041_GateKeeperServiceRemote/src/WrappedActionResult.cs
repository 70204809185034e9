/*
 * Adapts an already-built HttpResponseMessage to IHttpActionResult, so a controller can return a
 * downstream response with its status, headers and content unchanged. ExecuteAsync hands it back
 * as a completed task and ignores cancellation.
 */
using Serilog;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace GateKeeper.Service.Remote
{
    class WrappedActionResult : IHttpActionResult
    {
        public HttpResponseMessage Response { get; set; }
        public WrappedActionResult(HttpResponseMessage response)
        {
            Response = response;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult<HttpResponseMessage>(Response);
        }
    }
}
