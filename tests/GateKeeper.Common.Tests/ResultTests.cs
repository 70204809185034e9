using System.Net;
using GateKeeper.Common;
using Xunit;

namespace GateKeeper.Common.Tests
{
    public class ResultTests
    {
        [Fact]
        public void FailureCarriesItsCodeAndMessage()
        {
            // A failure carries its message, status and error code together.
            Result plain = Result.Fail("No active licenses for Hub", HttpStatusCode.Forbidden, 700);
            Assert.False(plain.Succeeded);
            Assert.Equal(HttpStatusCode.Forbidden, plain.StatusCode);
            Assert.Equal(700, plain.ErrorCode);
            Assert.Equal("No active licenses for Hub", plain.ErrorMessage);

            Result typed = Result<string>.Fail("not found", HttpStatusCode.NotFound, 12);
            Assert.False(typed.Succeeded);
            Assert.Equal(HttpStatusCode.NotFound, typed.StatusCode);
            Assert.Equal(12, typed.ErrorCode);
            // A typed failure leaves Data at its default, null for a string.
            Assert.Null(((Result<string>)typed).Data);

            // Without a status, a failure is BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Result.Fail("bad").StatusCode);
        }

        [Fact]
        public void SuccessCarriesDataAndStatus()
        {
            Assert.True(Result.Success().Succeeded);
            // Successs takes a status; Success with only data gives OK.
            var created = Result<int>.Successs(5, HttpStatusCode.Created);
            Assert.True(created.Succeeded);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Equal(5, created.Data);
            Assert.Equal(HttpStatusCode.OK, Result<int>.Success(1).StatusCode);
        }
    }
}
