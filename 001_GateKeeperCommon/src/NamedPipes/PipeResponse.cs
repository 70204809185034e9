using System;
using System.Net;

namespace GateKeeper.Common.NamedPipes
{
    /// <summary>
    /// A reply on the request pipe or a message pushed on the event pipe. Data is JSON; Topic is set
    /// only on events.
    /// </summary>
    public class PipeResponse
    {
        public PipeResponse()
        {
        }

        public PipeResponse(Guid requestId)
        {
            RequestId = requestId;
        }

        public Guid RequestId { get; set; }
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public int ErrorCode { get; set; }
        public string Data { get; set; }
        public PipeResponseType Type { get; set; }
        public string Topic { get; set; }
    }
}
