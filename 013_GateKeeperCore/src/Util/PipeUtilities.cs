using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Net;
using System.Threading.Tasks;

namespace GateKeeper.Core.Util
{
    /// <summary>
    /// Turns Results into pipe responses and reads a request's query and payload.
    /// </summary>
    public static class PipeUtilities
    {
        /// <summary>
        /// Copies the outcome; a Result&lt;T&gt;'s Data goes into Data as JSON.
        /// </summary>
        public static PipeResponse FromResult(this Result result, Guid requestId)
        {
            var response = new PipeResponse(requestId)
            {
                Type = PipeResponseType.Regular,
                Succeeded = result.Succeeded,
                StatusCode = result.StatusCode,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.ErrorMessage
            };

            var dataProperty = result.GetType().GetProperty("Data");
            if (dataProperty != null)
            {
                var data = dataProperty.GetValue(result);
                if (data != null)
                    response.Data = JsonHelper.Serialize(data);
            }
            return response;
        }

        /// <summary>
        /// Runs the handler; an exception becomes a failed response (status 500), logged when
        /// logException is set.
        /// </summary>
        public static Task<PipeResponse> TryWrap(Func<PipeResponse> handler, Guid requestId, bool logException = true)
        {
            try
            {
                return Task.FromResult(handler());
            }
            catch (Exception ex)
            {
                return Task.FromResult(Failed(ex, requestId, logException));
            }
        }

        public static async Task<PipeResponse> TryWrapAsync(Func<Task<PipeResponse>> handler, Guid requestId, bool logException = true)
        {
            try
            {
                return await handler();
            }
            catch (Exception ex)
            {
                return Failed(ex, requestId, logException);
            }
        }

        /// <summary>
        /// The query is a JSON object; members are read dynamically (query?.id), ignoring case as the
        /// clients send them capitalised (PIN, ID). Null when absent.
        /// </summary>
        public static dynamic ParseQuery(string query)
        {
            return string.IsNullOrEmpty(query) ? null : new Query(JObject.Parse(query));
        }

        private sealed class Query : DynamicObject
        {
            private readonly JObject _members;

            public Query(JObject members) => _members = members;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = _members.GetValue(binder.Name, StringComparison.OrdinalIgnoreCase);
                return true;
            }
        }

        public static T ParsePayload<T>(string payload)
        {
            return JsonHelper.Deserialize<T>(payload);
        }

        private static PipeResponse Failed(Exception ex, Guid requestId, bool logException)
        {
            if (logException)
                LogHelper.Error(ex, "Pipe request failed");
            return Result.Fail(ex.Message, HttpStatusCode.InternalServerError).FromResult(requestId);
        }
    }
}
