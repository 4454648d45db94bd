/*
 * Calls the licensing HTTP API for a code-verification flow. RequestCodeAsync starts a challenge,
 * VerifyCodeAsync exchanges the code plus the device identity for a session token and a licence,
 * and RefreshAsync sends that token as a bearer credential to get a new licence. All three post
 * compact JSON through SendAsync, which returns non-2xx responses instead of throwing, so each
 * method branches on the status and wraps the body in a result object. Verify and refresh share
 * ParseVerifyOrRefreshSuccess to pull the token and licence text out of several accepted response
 * shapes. The static helpers classify failures: 400, 401 and 403 as authoritative rejections, 5xx
 * as service failures, and transport exceptions as network failures.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitAIPlugin.Shared.Licensing
{
    /// <summary>
    /// HTTP client for GalroLia Licensing API endpoints.
    /// </summary>
    internal sealed class GalroLiaLicensingApiClient
    {
        public const string DefaultBaseUrl = "https://api.licensing-service.example";
        public const string StripeModeLive = "live";

        private readonly HttpClient _http;
        private readonly string _baseUrl;

        /// <summary>
        /// A null, empty or whitespace baseUrl selects DefaultBaseUrl; otherwise trailing slashes
        /// are trimmed so paths that start with '/' join with a single slash. For example,
        /// "host/api/" becomes "host/api", and verify then posts to "host/api/auth/verify-code".
        /// </summary>
        public GalroLiaLicensingApiClient(string baseUrl = null)
        {
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/');
            _http = new HttpClient();
            // When this timeout elapses, HttpClient throws TaskCanceledException, which
            // IsNetworkFailure counts as a network failure.
            _http.Timeout = TimeSpan.FromSeconds(30);
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalroLia-RevitPlugin/1.0");
        }

        /// <summary>
        /// Ok is true only when the service answers 2xx and a non-blank challenge id can be found,
        /// and that id is trimmed before it is returned.
        /// </summary>
        public async Task<RequestCodeResult> RequestCodeAsync(string email, CancellationToken ct = default)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["mode"] = StripeModeLive
            };

            // No bearer token is sent here; only refresh authenticates with the session token.
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/auth/request-code", GalroLiaJsonCompat.ToCompactJson(body), null, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Non-2xx bodies go through LicensingApiError.TryParse; unlike verify and refresh, no
            // authoritative-rejection flag is set on this result.
            if (!response.IsSuccessStatusCode)
            {
                return new RequestCodeResult
                {
                    Ok = false,
                    StatusCode = (int)response.StatusCode,
                    Error = LicensingApiError.TryParse(json),
                    Raw = json
                };
            }

            // Typed deserialization runs first, and any exception is swallowed so the loose
            // JObject pass below can still try.
            RequestCodeResponseDto dto = null;
            try
            {
                dto = JsonConvert.DeserializeObject<RequestCodeResponseDto>(json);
            }
            catch
            {
                dto = null;
            }

            // The loose pass fills only the fields the typed object left unset, and an
            // ExpiresInSeconds of 0 counts as unset. If the body isn't JSON or a value won't
            // convert, the empty catch keeps whatever was filled before the failure.
            if (dto == null || string.IsNullOrWhiteSpace(dto.ChallengeId))
            {
                try
                {
                    JObject loose = JObject.Parse(json);
                    if (dto == null)
                    {
                        dto = new RequestCodeResponseDto();
                    }
                    if (string.IsNullOrWhiteSpace(dto.ChallengeId))
                    {
                        dto.ChallengeId = (string)loose["challenge_id"];
                    }
                    if (dto.ExpiresInSeconds == 0 && loose["expires_in_seconds"] != null)
                    {
                        dto.ExpiresInSeconds = loose["expires_in_seconds"].Value<int>();
                    }
                    if (string.IsNullOrEmpty(dto.Message))
                    {
                        dto.Message = (string)loose["message"];
                    }
                    if (loose["ok"] != null)
                    {
                        dto.Ok = loose["ok"].Value<bool>();
                    }
                }
                catch
                {
                }
            }

            // A 2xx without a challenge id still fails: Ok is false but StatusCode keeps the
            // success code, so callers must test Ok rather than the status.
            if (dto == null || string.IsNullOrWhiteSpace(dto.ChallengeId))
            {
                return new RequestCodeResult
                {
                    Ok = false,
                    StatusCode = (int)response.StatusCode,
                    Error = new LicensingApiError { Message = "GalroLia could not start verification. Please request a new code." },
                    Raw = json,
                    ChallengeId = null
                };
            }

            return new RequestCodeResult
            {
                Ok = true,
                StatusCode = (int)response.StatusCode,
                ChallengeId = dto.ChallengeId.Trim(),
                ExpiresInSeconds = dto.ExpiresInSeconds,
                Message = dto.Message,
                Raw = json
            };
        }

        /// <summary>
        /// The same Revit version is sent under both active_revit_version and revit_version.
        /// Failures set IsAuthoritativeRejection; successes go through the shared parser.
        /// </summary>
        public async Task<VerifyCodeResult> VerifyCodeAsync(
            string email,
            string challengeId,
            string code,
            DeviceActivationContext device,
            CancellationToken ct = default)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["challenge_id"] = challengeId,
                ["code"] = code,
                ["mode"] = StripeModeLive,
                ["installation_id"] = device.InstallationId,
                ["fingerprint_hash"] = device.FingerprintHash,
                ["device_public_key_pem"] = device.CanonicalPublicPem,
                ["device_public_key_sha256"] = device.DevicePublicKeySha256,
                ["client_version"] = device.ClientVersion,
                ["active_revit_version"] = device.ActiveRevitVersion,
                ["revit_version"] = device.ActiveRevitVersion
            };
            // device_label is left out of the body entirely when the label is null or empty,
            // rather than being sent as null.
            if (!string.IsNullOrEmpty(device.DeviceLabel))
            {
                body["device_label"] = device.DeviceLabel;
            }

            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/auth/verify-code", GalroLiaJsonCompat.ToCompactJson(body), null, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // IsAuthoritativeRejection is true for 400, 401 and 403 and false for anything else,
            // such as 404, 429 or 5xx.
            if (!response.IsSuccessStatusCode)
            {
                return new VerifyCodeResult
                {
                    Ok = false,
                    StatusCode = (int)response.StatusCode,
                    Error = LicensingApiError.TryParse(json),
                    Raw = json,
                    IsAuthoritativeRejection = IsAuthoritativeRejection(response.StatusCode)
                };
            }

            // A 2xx is parsed leniently, and Ok then depends only on whether a licence was found,
            // not on whether a session token was.
            return ParseVerifyOrRefreshSuccess(json, (int)response.StatusCode);
        }

        /// <summary>
        /// Unlike verify, the body carries no email, code or public key PEM: the device is
        /// identified by its ids and hashes, and the caller by the session token sent as a Bearer
        /// header.
        /// </summary>
        public async Task<RefreshLicenceResult> RefreshAsync(string sessionToken, DeviceActivationContext device, CancellationToken ct = default)
        {
            var body = new JObject
            {
                ["mode"] = StripeModeLive,
                ["installation_id"] = device.InstallationId,
                ["fingerprint_hash"] = device.FingerprintHash,
                ["device_public_key_sha256"] = device.DevicePublicKeySha256,
                ["client_version"] = device.ClientVersion,
                ["active_revit_version"] = device.ActiveRevitVersion,
                ["revit_version"] = device.ActiveRevitVersion
            };

            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/license/refresh", GalroLiaJsonCompat.ToCompactJson(body), sessionToken, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // ErrorCode copies the parsed error's Code, or is null when TryParse returns null.
                LicensingApiError err = LicensingApiError.TryParse(json);
                return new RefreshLicenceResult
                {
                    Ok = false,
                    StatusCode = (int)response.StatusCode,
                    Error = err,
                    Raw = json,
                    IsAuthoritativeRejection = IsAuthoritativeRejection(response.StatusCode),
                    ErrorCode = err != null ? err.Code : null
                };
            }

            // This reuses the verify parser, so on the success path IsAuthoritativeRejection and
            // ErrorCode stay at their defaults (false and null). SessionToken is null if the
            // response carried no token.
            VerifyCodeResult verified = ParseVerifyOrRefreshSuccess(json, (int)response.StatusCode);
            return new RefreshLicenceResult
            {
                Ok = verified.Ok,
                StatusCode = verified.StatusCode,
                SessionToken = verified.SessionToken,
                LicenceJson = verified.LicenceJson,
                Raw = verified.Raw,
                Error = verified.Error
            };
        }

        /// <summary>
        /// The token comes from the typed DTO's three token properties (first non-blank, trimmed),
        /// or else from the raw keys session_token, device_session_token and token. There, ?? takes
        /// the first key present even if its value is empty. The licence comes from a "licence" or
        /// "license" member, kept as-is when it is a string or re-serialized compactly otherwise.
        /// </summary>
        private VerifyCodeResult ParseVerifyOrRefreshSuccess(string json, int statusCode)
        {
            // This parse is outside any try, so a 2xx body that isn't a JSON object throws out to
            // the caller instead of producing Ok=false.
            JObject root = JObject.Parse(json);
            AuthSessionSuccessDto dto = null;
            try
            {
                dto = JsonConvert.DeserializeObject<AuthSessionSuccessDto>(json);
            }
            catch
            {
                dto = null;
            }

            string sessionToken = null;
            if (dto != null)
            {
                sessionToken = FirstNonEmpty(dto.SessionToken, dto.DeviceSessionToken, dto.Token);
            }
            if (string.IsNullOrEmpty(sessionToken))
            {
                sessionToken = (string)(root["session_token"] ?? root["device_session_token"] ?? root["token"]);
            }

            string licenceJson = null;
            JToken signed = root["licence"] ?? root["license"];
            if (signed != null)
            {
                if (signed.Type == JTokenType.String)
                {
                    licenceJson = (string)signed;
                }
                else
                {
                    licenceJson = GalroLiaJsonCompat.ToCompactJson(signed);
                }
            }

            // A body with no licence member but with payload and signature is itself the envelope.
            // For example, {"payload":…,"signature":…,"format":…} becomes LicenceJson whole.
            if (string.IsNullOrEmpty(licenceJson) && root["payload"] != null && root["signature"] != null)
            {
                licenceJson = GalroLiaJsonCompat.ToCompactJson(root);
            }

            return new VerifyCodeResult
            {
                Ok = !string.IsNullOrEmpty(licenceJson),
                StatusCode = statusCode,
                SessionToken = sessionToken,
                LicenceJson = licenceJson,
                Raw = json,
                Error = string.IsNullOrEmpty(licenceJson)
                    ? new LicensingApiError { Message = "Response missing licence object." }
                    : null
            };
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed. For example, ("
        /// ", null, " abc ") gives "abc", and all-blank input gives null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i].Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Content and the Authorization header are added only when non-empty. HTTP error statuses
        /// come back as normal responses, while connection failures and timeouts surface as
        /// exceptions from HttpClient.SendAsync.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string path,
            string jsonBody,
            string bearerToken,
            CancellationToken ct)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            if (!string.IsNullOrEmpty(jsonBody))
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }

        public static bool IsAuthoritativeRejection(HttpStatusCode code)
        {
            switch (code)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return true;
                default:
                    // 400 is caught by the default branch alongside the explicit 401 and 403
                    // cases; every other code returns false.
                    return code == HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// The range is inclusive: 500 and 503 are true, while 499 and 600 are false.
        /// </summary>
        public static bool IsServiceFailureStatus(int statusCode)
        {
            return statusCode >= 500 && statusCode <= 599;
        }

        public static bool IsServiceFailureStatus(HttpStatusCode code)
        {
            return IsServiceFailureStatus((int)code);
        }

        /// <summary>
        /// Null returns false. The method recurses down the InnerException chain, so a wrapper
        /// around an HttpRequestException counts; for an AggregateException only its first inner
        /// exception is examined.
        /// </summary>
        public static bool IsNetworkFailure(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // TaskCanceledException also matches a request cancelled through the caller's token,
            // not only an HttpClient timeout.
            if (ex is TaskCanceledException || ex is TimeoutException ||
                ex is HttpRequestException || ex is WebException)
            {
                return true;
            }

            return ex.InnerException != null && IsNetworkFailure(ex.InnerException);
        }
    }

    /// <summary>
    /// Per-device values copied into request bodies; CanonicalPublicPem and DeviceLabel are sent
    /// only by VerifyCodeAsync.
    /// </summary>
    internal sealed class DeviceActivationContext
    {
        public string InstallationId { get; set; }
        public string FingerprintHash { get; set; }
        public string CanonicalPublicPem { get; set; }
        public string DevicePublicKeySha256 { get; set; }
        public string ClientVersion { get; set; }
        public string ActiveRevitVersion { get; set; }
        public string DeviceLabel { get; set; }
    }

    /// <summary>
    /// Raw always holds the response body text; Error is assigned only on paths where Ok is false.
    /// </summary>
    internal sealed class RequestCodeResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string ChallengeId { get; set; }
        public int ExpiresInSeconds { get; set; }
        public string Message { get; set; }
        public LicensingApiError Error { get; set; }
        public string Raw { get; set; }
    }

    internal sealed class VerifyCodeResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string SessionToken { get; set; }
        public string LicenceJson { get; set; }
        public LicensingApiError Error { get; set; }
        public string Raw { get; set; }
        public bool IsAuthoritativeRejection { get; set; }
    }

    /// <summary>
    /// Besides the shared fields, ErrorCode is filled only from a non-2xx error body.
    /// </summary>
    internal sealed class RefreshLicenceResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string SessionToken { get; set; }
        public string LicenceJson { get; set; }
        public LicensingApiError Error { get; set; }
        public string ErrorCode { get; set; }
        public string Raw { get; set; }
        public bool IsAuthoritativeRejection { get; set; }
    }
}
