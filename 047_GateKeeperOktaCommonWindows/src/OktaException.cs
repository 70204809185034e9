using System;
using System.Runtime.Serialization;

namespace GateKeeper.OktaCommon.Windows
{
    /// <summary>
    /// An error of the sign-in service. GKOkta makes it by a JSON round trip of whatever was thrown:
    /// the exception's serialized fields come back here, and an error code, summary and causes where
    /// the thrown exception carried them (an error answer of the service); otherwise they stay unset.
    /// </summary>
    [Serializable]
    public class OktaException : Exception
    {
        public string ErrorCode { get; set; }
        public string ErrorSummary { get; set; }
        public OktaErrorCause[] ErrorCauses { get; set; } = new OktaErrorCause[0];

        public OktaException()
        {
        }

        protected OktaException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            foreach (SerializationEntry entry in info)
            {
                if (entry.Name == nameof(ErrorCode))
                    ErrorCode = info.GetString(entry.Name);
                else if (entry.Name == nameof(ErrorSummary))
                    ErrorSummary = info.GetString(entry.Name);
                else if (entry.Name == nameof(ErrorCauses))
                    ErrorCauses = (OktaErrorCause[])info.GetValue(entry.Name, typeof(OktaErrorCause[])) ?? ErrorCauses;
            }
        }
    }
}
