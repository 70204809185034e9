// Stand-in for the Okta authentication SDK (not served): only the members that the callers use.
using System;
using System.Runtime.Serialization;

namespace Okta.Sdk.Abstractions
{
    /// <summary>
    /// An error answer of the authn API: its HTTP status and the error body's code, summary and causes,
    /// which are also written when the exception is serialized.
    /// </summary>
    [Serializable]
    public class OktaApiException : Exception
    {
        public OktaApiException(int statusCode, string errorCode, string errorSummary, OktaApiErrorCause[] errorCauses)
            : base(errorSummary)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            ErrorSummary = errorSummary;
            ErrorCauses = errorCauses ?? new OktaApiErrorCause[0];
        }

        protected OktaApiException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public int StatusCode { get; }
        public string ErrorCode { get; }
        public string ErrorSummary { get; }
        public OktaApiErrorCause[] ErrorCauses { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(StatusCode), StatusCode);
            info.AddValue(nameof(ErrorCode), ErrorCode);
            info.AddValue(nameof(ErrorSummary), ErrorSummary);
            info.AddValue(nameof(ErrorCauses), ErrorCauses);
        }
    }

    public class OktaApiErrorCause
    {
        public string ErrorSummary { get; set; }
    }
}
