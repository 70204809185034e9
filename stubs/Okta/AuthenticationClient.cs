// Stand-in for the Okta authentication SDK (not served): only the members that the callers use. Each call
// posts its JSON body to the authn API of the configured domain; an error answer becomes an OktaApiException.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Okta.Sdk.Abstractions;
using Okta.Sdk.Abstractions.Configuration;

namespace Okta.Auth.Sdk
{
    public class AuthenticationClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _baseAddress;

        public AuthenticationClient(OktaClientConfiguration configuration)
        {
            // The domain is taken as it stands here; the Okta SDK checks it when the client is
            // built and throws when it does not start with https.
            _baseAddress = configuration.OktaDomain.TrimEnd('/');
        }

        public Task<AuthenticationResponse> AuthenticateAsync(AuthenticateOptions options) =>
            PostAsync("/api/v1/authn", options.Body);

        public Task<AuthenticationResponse> ChangePasswordAsync(ChangePasswordOptions options) =>
            PostAsync("/api/v1/authn/credentials/change_password", options.Body);

        public Task<AuthenticationResponse> VerifyFactorAsync(VerifyFactorOptions options) =>
            PostAsync($"/api/v1/authn/factors/{Uri.EscapeDataString(options.FactorId)}/verify?rememberDevice={options.RememberDevice.ToString().ToLowerInvariant()}", options.Body);

        public Task<AuthenticationResponse> EnrollFactorAsync(EnrollFactorOptions options) =>
            PostAsync("/api/v1/authn/factors", options.Body);

        public Task<AuthenticationResponse> ActivateFactorAsync(ActivateFactorOptions options) =>
            PostAsync($"/api/v1/authn/factors/{Uri.EscapeDataString(options.FactorId)}/lifecycle/activate", options.Body);

        private async Task<AuthenticationResponse> PostAsync(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _baseAddress + path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.ParseAdd("application/json");
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return new AuthenticationResponse(raw);
                }

                JObject error;
                try
                {
                    error = JObject.Parse(raw);
                }
                catch (JsonException)
                {
                    error = new JObject { ["errorSummary"] = response.ReasonPhrase };
                }

                throw new OktaApiException((int)response.StatusCode, (string)error["errorCode"], (string)error["errorSummary"],
                    error["errorCauses"]?.ToObject<OktaApiErrorCause[]>());
            }
        }
    }

    /// <summary>
    /// The answer of an authn call; GetRaw gives its JSON body as received.
    /// </summary>
    public class AuthenticationResponse
    {
        private readonly string _raw;

        internal AuthenticationResponse(string raw)
        {
            _raw = raw;
        }

        public string GetRaw() => _raw;
    }
}
