using System;

namespace GateKeeper.Common.NamedPipes
{
    /// <summary>
    /// One call to the service over the request pipe. Payload and Query are JSON strings; Method
    /// names the handler the service routes to.
    /// </summary>
    public class PipeRequest
    {
        public Guid RequestId { get; set; } = Guid.NewGuid();
        public string Method { get; set; }
        public string Token { get; set; }
        public string Payload { get; set; }
        public string Query { get; set; }
    }
}
