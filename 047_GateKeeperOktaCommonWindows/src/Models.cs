/*
 * Plain data types describe browser launch settings and the nested shape of an Okta authentication
 * response. OktaResponse carries tokens and status, plus embedded user, factor and policy details
 * and a set of follow-up links. GKOktaProfile keeps session tokens, launch settings, credentials
 * and connection state in static fields, so all code in the process reads and writes one shared
 * copy.
 */
using GateKeeper.Common;
using System;
using System.Collections.Generic;

namespace GateKeeper.OktaCommon.Windows
{
    public class Browser
    {
        public string App { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class OktaLaunchSettings
    {
        public string Browser { get; set; }
        public string Application { get; set; }
        public string OktaURL { get; set; }
        public string RedirectURL { get; set; }
        public string BrowserExecutable { get; set; }
        /// <summary>
        /// Initialized to an empty list, so reading it is null-safe unless a caller assigns null.
        /// </summary>
        public List<string> MfaPrefrenceOrder { get; set; } = new List<string>();
    }

    public class OktaErrorCause
    {
        public string ErrorSummary { get; set; }
    }

    public class OktaResponse
    {
        public string SessionToken { get; set; }
        public string StateToken { get; set; }
        /// <summary>
        /// ExpiresAt is a non-nullable DateTime, so an absent value reads as DateTime.MinValue.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// The leading-underscore names equal the HAL-style _embedded and _links JSON keys, so a
        /// serializer that binds by property name can fill them without attributes.
        /// </summary>
        public OktaEmbeddedInfo _embedded { get; set; }
        public OktaLinks _links { get; set; }
    }

    public class OktaEmbeddedInfo
    {
        public OktaUser User { get; set; }
        /// <summary>
        /// The Factors array and the single Factor are separate properties, and each stays null
        /// unless it is set.
        /// </summary>
        public OktaFactor[] Factors { get; set; }
        public OktaFactor Factor { get; set; }
        public OktaPolicy Policy { get; set; }
    }

    public class OktaUser
    {
        public string Id { get; set; }
        public DateTime PasswordChanged { get; set; }
        public OktaUserProfile Profile { get; set; }
    }

    public class OktaLinks
    {
        public OktaLinksInfo Verify { get; set; }
        public OktaLinksInfo Cancel { get; set; }
        public OktaLinksInfo Questions { get; set; }
        public OktaLinksInfo Enroll { get; set; }
        public OktaLinksInfo Skip { get; set; }
        public OktaLinksInfo Previous { get; set; }
    }

    public class OktaLinksInfo
    {
        public string Href { get; set; }
        public OktaHints Hints { get; set; }
    }

    public class OktaHints
    {
        public string[] Allow { get; set; }
    }

    public class OktaFactorEmbeddedInfo
    {
        public Activation Activation { get; set; }
    }

    public class OktaFactorEmbeddedLinks
    {
        public Qrcode Qrcode { get; set; }
    }

    public class Qrcode
    {
        public string Href { get; set; }
        public string Type { get; set; }
    }

    public class SecurityQuestion
    {
        public string Question { get; set; }
        public string QuestionText { get; set; }
    }

    public class OktaPolicy
    {
        public OktaPasswordComplexity Complexity { get; set; }
    }

    /// <summary>
    /// All members are static fields with no locking, so concurrent threads share and can overwrite
    /// the same values; reference fields start null and flags start false until assigned.
    /// </summary>
    public static class GKOktaProfile
    {
        // Okta Session
        public static string SessionToken;
        public static string StateToken;
        public static string LaunchUrl;
        public static OktaFactor Factor;
        public static OktaResponse OktaResult;

        // State
        public static Credential OktaCredential;
        public static OktaLaunchSettings OktaLaunchSettings;
        public static bool CredentialUpdated;
        public static bool HasCredential;
        public static OktaException OktaException;
        public static string Answer;
        public static bool AnswerUpdated;
        public static ConnectedUser ConnectedUser;
        public static bool IsUserConnected;
        public static string SessionId;
    }
}
