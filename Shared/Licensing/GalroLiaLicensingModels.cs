/*
 * Defines the JSON shapes exchanged with the licensing server and the objects the client builds
 * from them, mapped to snake_case names through Newtonsoft attributes. A signed envelope carries
 * the payload as a string, together with a signature and optional outer timing fields kept apart
 * from the payload. VerifiedLicence holds the envelope, decoded payload and raw text together and
 * takes all its times from the payload. LicensingApiError extracts a code and message from error
 * bodies of varied shapes, and GalroLiaTime centralises Unix-second conversion.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitAIPlugin.Shared.Licensing
{
    // --- Signed licence envelope (what the server returns in activation / refresh) ---
    internal sealed class SignedLicenceEnvelope
    {
        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("algorithm")]
        public string Algorithm { get; set; }

        /// <summary>
        /// Kept as an opaque string. Turning it into SignedLicencePayload is not done by this
        /// class.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        /// <summary>
        /// The Outer fields are nullable, so a response may omit them. VerifiedLicence reads issue
        /// and expiry only from SignedLicencePayload, never from these.
        /// </summary>
        [JsonProperty("issued_at")]
        public long? IssuedAtOuter { get; set; }

        [JsonProperty("expires_at")]
        public long? ExpiresAtOuter { get; set; }

        [JsonProperty("refresh_recommended_after")]
        public long? RefreshRecommendedAfterOuter { get; set; }

        [JsonProperty("allowed_revit_versions")]
        public List<string> AllowedRevitVersionsOuter { get; set; }
    }

    // --- Decoded payload (signed by server) ---
    internal sealed class SignedLicencePayload
    {
        [JsonProperty("license_version")]
        public int LicenseVersion { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("account_id")]
        public string AccountId { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("installation_id")]
        public string InstallationId { get; set; }

        [JsonProperty("fingerprint_hash")]
        public string FingerprintHash { get; set; }

        [JsonProperty("device_public_key_sha256")]
        public string DevicePublicKeySha256 { get; set; }

        [JsonProperty("allowed_revit_versions")]
        public List<string> AllowedRevitVersions { get; set; }

        [JsonProperty("active_revit_version")]
        public string ActiveRevitVersion { get; set; }

        [JsonProperty("client_version")]
        public string ClientVersion { get; set; }

        [JsonProperty("stripe_mode")]
        public string StripeMode { get; set; }

        /// <summary>
        /// These are non-nullable. A missing issued_at or expires_at deserialises to 0, which
        /// FromUnixSeconds maps to the Unix epoch.
        /// </summary>
        [JsonProperty("issued_at")]
        public long IssuedAt { get; set; }

        [JsonProperty("expires_at")]
        public long ExpiresAt { get; set; }

        [JsonProperty("lease_id")]
        public string LeaseId { get; set; }

        /// <summary>
        /// Nullable, so absent limits stay null rather than becoming 0.
        /// </summary>
        [JsonProperty("max_named_users")]
        public int? MaxNamedUsers { get; set; }

        [JsonProperty("max_devices_per_user")]
        public int? MaxDevicesPerUser { get; set; }
    }

    // --- Server responses (not part of the trusted payload until signed/verified) ---
    internal sealed class RequestCodeResponseDto
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("challenge_id")]
        public string ChallengeId { get; set; }

        /// <summary>
        /// A plain int, so an absent expires_in_seconds reads as 0.
        /// </summary>
        [JsonProperty("expires_in_seconds")]
        public int ExpiresInSeconds { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    internal sealed class AuthSessionSuccessDto
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("session_token")]
        public string SessionToken { get; set; }

        [JsonProperty("device_session_token")]
        public string DeviceSessionToken { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("max_named_users")]
        public int? MaxNamedUsers { get; set; }

        [JsonProperty("max_devices_per_user")]
        public int? MaxDevicesPerUser { get; set; }
    }

    // --- Client-side verification result ---
    internal sealed class VerifiedLicence
    {
        /// <summary>
        /// The four data properties are filled by whoever constructs this object. The derived times
        /// read Payload and throw NullReferenceException if it is unset.
        /// </summary>
        public SignedLicenceEnvelope Envelope { get; set; }
        public SignedLicencePayload Payload { get; set; }
        public byte[] PayloadBytes { get; set; }
        public string RawJson { get; set; }

        public DateTime IssuedAtUtc { get { return GalroLiaTime.FromUnixSeconds(Payload.IssuedAt); } }
        /// <summary>
        /// Feeds RecommendedRefreshUtc. A licence expiring one day after issue gets its refresh
        /// hint at expiry; one expiring thirty days after issue gets it at issue plus three days.
        /// </summary>
        public DateTime ExpiresAtUtc { get { return GalroLiaTime.FromUnixSeconds(Payload.ExpiresAt); } }

        /// <summary>
        /// Background refresh hint: three days after issue, capped at expiry.
        /// The licence expiry stays the real authority for use.
        /// </summary>
        public DateTime RecommendedRefreshUtc { get { DateTime daily = IssuedAtUtc.AddDays(3); return daily > ExpiresAtUtc ? ExpiresAtUtc : daily; } }
    }

    /// <summary>
    /// A plain result holder with no logic. CanUse and State are independent properties, so keeping
    /// them consistent is up to whoever fills them.
    /// </summary>
    internal sealed class LicenceGateResult
    {
        public bool CanUse { get; set; }
        public LicenceEntitlementState State { get; set; }
        public string Message { get; set; }
        public VerifiedLicence Licence { get; set; }
        public bool ShouldOfferActivation { get; set; }
        public bool ShouldAttemptBackgroundRefresh { get; set; }
    }

    /// <summary>
    /// Shape of JSON errors returned by the licensing API.
    /// </summary>
    internal sealed class LicensingApiError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("supported_revit_versions")]
        public List<string> SupportedRevitVersions { get; set; }

        /// <summary>
        /// Accepts flat bodies and bodies whose error field is an object. {"error":"bad"} sets
        /// Error and Message to "bad". {"error":{"code":"x","message":"m"}} sets Code to "x" and
        /// Message and Error to "m". Returns null for blank input, text that is not a JSON object,
        /// or a body with none of the three values.
        /// </summary>
        public static LicensingApiError TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // JObject.Parse throws for arrays, scalars and malformed text, and the catch below
                // turns that into null.
                var o = Newtonsoft.Json.Linq.JObject.Parse(json);
                string code = FirstString(o, "code", "error_code");
                string message = FirstString(o, "message", "detail", "error_description", "title");
                // FirstString skips object values, so when error is an object this stays null and
                // the nested lookup below fills it.
                string errorText = FirstString(o, "error");
                var errTok = o["error"];
                if (errTok != null && errTok.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    if (String.IsNullOrEmpty(code))
                        code = FirstString((Newtonsoft.Json.Linq.JObject)errTok, "code", "error_code");
                    if (String.IsNullOrEmpty(message))
                        message = FirstString((Newtonsoft.Json.Linq.JObject)errTok, "message", "detail");
                    if (String.IsNullOrEmpty(errorText))
                        errorText = FirstString((Newtonsoft.Json.Linq.JObject)errTok, "message", "detail");
                }
                // Falls back to the error text, so callers that show only Message still get text.
                if (string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(errorText)) message = errorText;
                if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(message) && string.IsNullOrEmpty(errorText)) return null;
                // If supported_revit_versions is present but not a list of strings, ToObject
                // throws and the catch makes the whole result null.
                return new LicensingApiError
                {
                    Code = code,
                    Message = message,
                    Error = errorText,
                    SupportedRevitVersions = o["supported_revit_versions"] != null
                        ? o["supported_revit_versions"].ToObject<List<string>>()
                        : null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first name whose value is a non-blank scalar, trimmed. Null, object and
        /// array values are skipped, and numbers or booleans go through ToString, so {"code":404}
        /// yields "404".
        /// </summary>
        private static string FirstString(Newtonsoft.Json.Linq.JObject o, params string[] names)
        {
            if (o == null || names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                var t = o[names[i]];
                if (t == null) continue;
                if (t.Type == Newtonsoft.Json.Linq.JTokenType.Null ||
                    t.Type == Newtonsoft.Json.Linq.JTokenType.Object ||
                    t.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                    continue;
                string s = t.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)t : t.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }
    }

    // --- Time helpers ---
    internal static class GalroLiaTime
    {
        public static DateTime FromUnixSeconds(long seconds)
        {
            // Negative seconds land before the epoch. AddSeconds throws
            // ArgumentOutOfRangeException if the result leaves DateTime's range.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        public static long ToUnixSeconds(DateTime utc)
        {
            // ToUniversalTime treats Unspecified kind as local time.
            DateTime u = utc.Kind == DateTimeKind.Utc ? utc : utc.ToUniversalTime();
            // The cast truncates toward zero and drops fractions, so 1.9 seconds after the epoch
            // gives 1.
            return (long)(u - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static DateTime UtcNow { get { return DateTime.UtcNow; } }
    }

    /// <summary>Where the local licence leaves this installation; only Active and RenewalSoon allow use.</summary>
    internal enum LicenceEntitlementState
    {
        Active,
        RenewalSoon,
        NeedsActivation,
        ExplicitlyRevoked,
        ClockRollback,
        DeviceMismatch,
        RevitUnsupported,
        InvalidSignature,
        OfflineGraceExpired,
        Expired
    }
}
