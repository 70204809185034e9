using System.Net;

namespace GateKeeper.Common
{
    /// <summary>
    /// The outcome of a call to the service: success, the HTTP-style status, an error code and a
    /// message. Result&lt;T&gt; adds the payload.
    /// </summary>
    public class Result
    {
        public bool Succeeded { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public static Result Success()
        {
            return new Result { Succeeded = true, StatusCode = HttpStatusCode.OK };
        }

        public static Result Fail(string errorMessage, HttpStatusCode statusCode = HttpStatusCode.BadRequest, int errorCode = 0)
        {
            return new Result { Succeeded = false, ErrorMessage = errorMessage, StatusCode = statusCode, ErrorCode = errorCode };
        }
    }
}
