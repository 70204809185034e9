/*
 * Wraps a value of type T with the success flag, HTTP status and error fields of the base Result;
 * the static factories fill those in for success or failure.
 */
using System.Net;

namespace GateKeeper.Common
{
    public class Result<T> : Result
    {
        public Result()
        {
        }

        /// <summary>
        /// Sets only Data; Succeeded and StatusCode are not assigned here.
        /// </summary>
        public Result(T data)
        {
            Data = data;
        }

        public T Data { get; set; }


        public static Result<T> Success(T data)
        {

            var result = new Result<T>
            {
                Succeeded = true,
                Data = data,
                StatusCode = HttpStatusCode.OK
            };

            return result;
        }

        /// <summary>
        /// Unlike Success, lets a successful result carry a non-OK status and an error message or
        /// code.
        /// </summary>
        public static Result<T> Successs(T data, HttpStatusCode statusCode = HttpStatusCode.OK, string errorMessage = "", int errorCode = 0)
        {
            var result = new Result<T>
            {
                Succeeded = true,
                Data = data,
                StatusCode = statusCode,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };

            return result;
        }

        /// <summary>
        /// Data stays at default(T), for example null for reference types; status defaults to
        /// BadRequest.
        /// </summary>
        public static Result<T> Fail(string errorMessage,
            HttpStatusCode statusCode = HttpStatusCode.BadRequest, int errorCode = 0)
        {
            var result = new Result<T>
            {
                Succeeded = false,
                ErrorMessage = errorMessage,
                StatusCode = statusCode,
                ErrorCode = errorCode
            };

            return result;
        }

    }
}
