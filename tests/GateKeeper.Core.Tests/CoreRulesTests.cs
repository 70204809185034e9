using System;
using System.Net;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Communication;
using GateKeeper.DBSecure.Models;
using Xunit;

namespace GateKeeper.Core.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public async Task RouterDispatchesByNameAndAnswersFailures()
        {
            var router = new CommunicationRouter();
            // Data is JSON text, so the string carries its own quotes.
            router.Register("GetVersion", r => Task.FromResult(new PipeResponse(r.RequestId) { Succeeded = true, Data = "\"1.0\"" }));
            router.Register("Broken", r => throw new InvalidOperationException("boom"));

            // Method names match without regard to case.
            var request = new PipeRequest { Method = "getversion" };
            var ok = await router.Dispatch(request);
            Assert.True(ok.Succeeded);
            // The response carries the request's id back, so callers can pair them.
            Assert.Equal(request.RequestId, ok.RequestId);
            Assert.Equal("\"1.0\"", ok.Data);

            // An unknown name is a BadRequest naming the method, not an exception.
            var unknown = await router.Dispatch(new PipeRequest { Method = "Nope" });
            Assert.False(unknown.Succeeded);
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("Unknown method: Nope", unknown.ErrorMessage);

            // A handler that throws becomes a 500 carrying the exception's message; Dispatch
            // itself does not throw.
            var broken = await router.Dispatch(new PipeRequest { Method = "Broken" });
            Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
            Assert.Contains("boom", broken.ErrorMessage);

            // A null request is a BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, (await router.Dispatch(null)).StatusCode);
        }

        [Fact]
        public void PinSettingsGenerateWhatTheyValidate()
        {
            var rules = new GKPinSettings { MinimumLength = 8, RequiredNumbers = 2, RequiredUpper = 1, RequiredLower = 1, RequiredSpecial = 1 };
            // Repeated to try several generated PINs against the same rules.
            for (int i = 0; i < 20; i++)
                Assert.True(rules.ValidatePIN(rules.GeneratePIN()));

            Assert.False(rules.ValidatePIN("aB1@567"));      // too short
            Assert.False(rules.ValidatePIN("ab12@567"));     // no upper case
            Assert.True(rules.ValidatePIN("aB12@567"));
            Assert.False(rules.ValidatePIN(null));

            var run = new GKPinSettings { MaxConsecutiveCharacters = 3 };
            // A limit of 3 refuses four in a row, whether ascending or repeated.
            Assert.False(run.ValidatePIN("1234"));           // ascending run of four
            Assert.False(run.ValidatePIN("7777"));           // repeated run of four
            Assert.True(run.ValidatePIN("1357"));

            var words = new GKPinSettings { DisallowedWords = "pass, gate" };
            // The words are comma-separated with spaces, and they match regardless of case.
            Assert.False(words.ValidatePIN("myGATE99"));
        }

        [Fact]
        public void DeviceValidatesOtpOnlyWithAKeyAndNewFirmware()
        {
            var key = new byte[16];
            for (int i = 0; i < 16; i++) key[i] = (byte)(i + 1);
            var device = new GKDevice { SecureKey = key, FirmwareVersion = 151 };

            // The OTP holds only with this count: another count or another OTP fails.
            Assert.True(device.ValidateOTP(3748159552, 0x0102));
            Assert.False(device.ValidateOTP(3748159552, 0x0103));
            Assert.False(device.ValidateOTP(12345, 0x0102));

            // Below firmware 151 the OTP is not checked, so any value passes.
            Assert.True(new GKDevice { SecureKey = key, FirmwareVersion = 150 }.ValidateOTP(12345, 1));
            Assert.True(new GKDevice { SecureKey = new byte[16], FirmwareVersion = 151 }.ValidateOTP(12345, 1));
        }
    }
}
