/*
 * Wraps the Okta authentication client in static async calls that run a sign-in flow: verifying a
 * password, changing it, enrolling, activating and verifying second factors, and following links
 * returned in earlier responses. Each SDK result's raw JSON is deserialized into an OktaResponse.
 * Any exception is turned into an OktaException by serializing it to JSON and deserializing that
 * JSON. The password and verify methods build a fresh client from the given host and store it in a
 * shared static field. The enroll and activate methods use that stored client, so one of the
 * others must run first.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GateKeeper.OktaCommon.Windows;
using Okta.Auth.Sdk;
using Okta.Sdk.Abstractions.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GateKeeper.OktaAuthentication.Windows
{
    public static class GKOkta
    {
        /// <summary>
        /// Shared by every call in the process; rebuilt by each password or verify method, so the
        /// last such call decides which domain later enroll and activate calls reach.
        /// </summary>
        static OktaClientConfiguration OktaClientConfiguration;

        /// <summary>
        /// Holds the client created by the most recent password or verify call; it stays null until
        /// one of those runs, and a call that uses it before then fails inside the try and surfaces
        /// as an OktaException.
        /// </summary>
        static AuthenticationClient OktaAuthenticationClient;

        /// <summary>
        /// Starts authentication with a username and password and returns the parsed reply, whose
        /// state token the other methods take as input.
        /// </summary>
        public static async Task<OktaResponse> VerifyPassword(string username, string password, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };
                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);
                // MultiOptionalFactorEnroll asks the server to offer enrollment of optional
                // factors, and WarnBeforePasswordExpired lets it report that a password is near
                // expiry rather than only when it has expired.
                AuthenticateOptions authenticateOptions = new AuthenticateOptions
                {
                    Username = username,
                    Password = password,
                    MultiOptionalFactorEnroll = true,
                    WarnBeforePasswordExpired = true,
                };
                var authnResponse = await OktaAuthenticationClient.AuthenticateAsync(authenticateOptions);
                // GetRaw returns the reply's JSON as received, so OktaResponse receives whatever
                // of its fields match that JSON by name.
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                // Newtonsoft matches the exception's serialized properties to OktaException
                // members by name, so the thrown object keeps only those matching values and not
                // the original exception object.
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }

            return oktaResponse;
        }

        /// <summary>
        /// Changes the password within an existing transaction identified by the state token, after
        /// building a new client just as VerifyPassword does.
        /// </summary>
        public static async Task<OktaResponse> ChangePassword(string oldPassword, string newPassword, string stateToken, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };
                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);
                ChangePasswordOptions changePasswordOptions = new ChangePasswordOptions
                {
                    OldPassword = oldPassword,
                    NewPassword = newPassword,
                    StateToken = stateToken,
                };
                var authnResponse = await OktaAuthenticationClient.ChangePasswordAsync(changePasswordOptions);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }

            return oktaResponse;
        }

        /// <summary>
        /// Verifies a code from an authenticator app against the factor identified by factorId
        /// within the current transaction.
        /// </summary>
        public static async Task<OktaResponse> VerifyTOTP2FA(string totp, string stateToken, string factorId, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };

                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);

                VerifyTotpFactorOptions options = new VerifyTotpFactorOptions
                {
                    FactorId = factorId,
                    StateToken = stateToken,
                    PassCode = totp,
                    RememberDevice = false,
                };

                var authnResponse = await OktaAuthenticationClient.VerifyFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Has the same shape as VerifyTOTP2FA, but uses the SMS factor options; the totp parameter
        /// carries the code that was sent by text.
        /// </summary>
        public static async Task<OktaResponse> VerifySMS2FA(string totp, string stateToken, string factorId, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };

                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);

                VerifySmsFactorOptions options = new VerifySmsFactorOptions
                {
                    FactorId = factorId,
                    StateToken = stateToken,
                    PassCode = totp,
                    RememberDevice = false,
                };

                var authnResponse = await OktaAuthenticationClient.VerifyFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Has the same shape as the SMS variant, using call factor options; the code heard in the
        /// phone call is passed as totp.
        /// </summary>
        public static async Task<OktaResponse> VerifyCall2FA(string totp, string stateToken, string factorId, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };

                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);

                VerifyCallFactorOptions options = new VerifyCallFactorOptions
                {
                    FactorId = factorId,
                    StateToken = stateToken,
                    PassCode = totp,
                    RememberDevice = false,
                };

                var authnResponse = await OktaAuthenticationClient.VerifyFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Submits the answer to a security question factor; it differs from the other verify
        /// methods only in sending Answer instead of PassCode.
        /// </summary>
        public static async Task<OktaResponse> VerifyQuestion2FA(string answer, string stateToken, string factorId, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                OktaClientConfiguration = new OktaClientConfiguration
                {
                    OktaDomain = "https://" + oktaUrl
                };

                OktaAuthenticationClient = new AuthenticationClient(OktaClientConfiguration);

                VerifySecurityQuestionFactorOptions options = new VerifySecurityQuestionFactorOptions
                {
                    FactorId = factorId,
                    StateToken = stateToken,
                    Answer = answer,
                    RememberDevice = false,
                };

                var authnResponse = await OktaAuthenticationClient.VerifyFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(authnResponse.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Enrolls an authenticator-app factor through the stored client; the reply typically
        /// carries the activation data, such as a QR code link, that GetQRCodeImage can fetch.
        /// </summary>
        public static async Task<OktaResponse> EnrollTOTP2FA(string stateToken, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                var options = new EnrollTotpFactorOptions
                {
                    StateToken = stateToken,
                    Provider = "GOOGLE"
                };

                var totp = await OktaAuthenticationClient.EnrollFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(totp.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Enrolls a security question factor with the "OKTA" provider, sending the question key,
        /// its display text and the user's answer in a single call.
        /// </summary>
        public static async Task<OktaResponse> EnrollQuestion2FA(string stateToken, string question, string questionText, string answer, string oktaUrl)
        {
            OktaResponse oktaResponse;
            try
            {
                var options = new EnrollSecurityQuestionFactorOptions
                {
                    StateToken = stateToken,
                    Provider = "OKTA",
                    Question = question,
                    QuestionText = questionText,
                    Answer = answer
                };

                var questionresult = await OktaAuthenticationClient.EnrollFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(questionresult.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }
            return oktaResponse;
        }

        /// <summary>
        /// Completes enrollment by sending the passcode produced by the newly enrolled factor; it
        /// relies on the client stored by an earlier password or verify call.
        /// </summary>
        public static async Task<OktaResponse> Activate2FAFactor(string stateToken, string factorId, string passcode, string oktaUrl)
        {
            OktaResponse oktaResponse;

            try
            {
                var options = new ActivateFactorOptions
                {
                    FactorId = factorId,
                    StateToken = stateToken,
                    PassCode = passcode
                };

                var result = await OktaAuthenticationClient.ActivateFactorAsync(options);
                oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(result.GetRaw());
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }

            return oktaResponse;
        }

        /// <summary>
        /// Fetches the list of available security questions from a link taken from an earlier
        /// response, using a short-lived HttpClient.
        /// </summary>
        public static async Task<List<SecurityQuestion>> GetSecurityQuestions(string href)
        {
            try
            {
                using (var httpclient = new HttpClient())
                {
                    var response = await httpclient.GetAsync(href);
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<SecurityQuestion>>(await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached on a non-success status or on any exception, since the empty catch swallows
            // errors; callers get an empty list in those cases, never an exception.
            return new List<SecurityQuestion>();
        }

        /// <summary>
        /// Posts the state token as JSON to a link from an earlier response, which can move the
        /// transaction to another step.
        /// </summary>
        public static async Task<OktaResponse> StateManagement(string href, string stateToken)
        {
            OktaResponse oktaResponse;

            try
            {
                using (var httpclient = new HttpClient())
                {
                    // Serializing the anonymous object gives a body of the form
                    // {"stateToken":"..."}, with the property name in lower camel case as written.
                    var json = JsonConvert.SerializeObject(new { stateToken = stateToken });
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await httpclient.PostAsync(href, content);
                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        oktaResponse = JsonConvert.DeserializeObject<OktaResponse>(result);
                    }
                    else
                    {
                        // A non-success status returns null rather than throwing, so callers must
                        // check for null; transport errors still reach the catch and are thrown as
                        // OktaException.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw JsonConvert.DeserializeObject<OktaException>(JsonConvert.SerializeObject(ex));
            }

            return oktaResponse;
        }

        /// <summary>
        /// Downloads the bytes at the given link, for example a QR code image for authenticator
        /// enrollment, and returns them unchanged.
        /// </summary>
        public static async Task<byte[]> GetQRCodeImage(string href)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(href);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
            // Failures are reported only as null: a non-success status, or any exception swallowed
            // by the empty catch.
            return null;
        }
    }
}
