/*
 * Converts between typed values and the JSON-string fields of pipe messages. BuildRequest packs a
 * method name, a token and the serialized payload and query into a PipeRequest.
 * BuildResultFromResponse unpacks a PipeResponse into a Result<T> and lets no exception escape.
 */
using GateKeeper.Common;
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace GateKeeper.Transport
{
    using GateKeeper.Common.NamedPipes;
    using System;
    using System.Net;

    public static class PipeHandler
    {
        // -------------------------------
        // Build: ALWAYS returns a PipeRequest
        // -------------------------------
        internal static PipeRequest BuildRequest(object payload = null, object query = null, string token = null, [CallerMemberName] string method = "")
        {
            // Payload and query are serialized only when non-null, so an omitted argument leaves
            // its field null.
            return new PipeRequest
            {
                Method = method,
                Token = token,
                Payload = payload != null ? JsonHelper.Serialize(payload) : null,
                Query = query != null ? JsonHelper.Serialize(query) : null
            };
        }

        // -------------------------------
        // Response Handler: ALWAYS returns Result<T>
        // -------------------------------
        internal static Result<T> BuildResultFromResponse<T>(PipeResponse response, string fallbackErrorMessage = "Unknown Error")
        {
            try
            {
                if (response == null)
                {
                    return Result<T>.Fail(
                        "No response received from pipe",
                        HttpStatusCode.InternalServerError,
                        -99);
                }

                if (!response.Succeeded)
                {
                    // The default "Unknown Error" applies only when the argument is omitted; an
                    // explicit null, which NamedPipeClient passes when it has no fallback, stays
                    // null.
                    return Result<T>.Fail(
                        response.ErrorMessage ?? fallbackErrorMessage,
                        response.StatusCode,
                        response.ErrorCode);
                }

                // Empty data counts as success with default(T), for example null for a string[]
                // result.
                if (string.IsNullOrEmpty(response.Data))
                    return Result<T>.Success(default(T));

                var data = JsonHelper.Deserialize<T>(response.Data);
                return Result<T>.Success(data);
            }
            catch (Exception ex)
            {
                // Also catches deserialization failures, so malformed Data becomes an "Invalid
                // response data" failure with code -99.
                LogHelper.Error(ex, "BuildResultFromResponse failed");

                return Result<T>.Fail(
                    "Invalid response data",
                    HttpStatusCode.InternalServerError,
                    -99);
            }
        }
    }
}
