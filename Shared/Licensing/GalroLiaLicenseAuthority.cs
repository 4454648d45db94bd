/*
 * Enforces licensing for the whole process from one static class. Device identity values, the
 * verified cached licence and a background-refresh flag are held in static fields, with the shared
 * fields and store writes guarded by Sync. Initialize, or EnsureInitialized with a null app, loads
 * identity from the store, rewrites device metadata when it differs, loads the cached licence and
 * queues a refresh. CanUseGalroLia decides access from revocation, cache, clock, claims and lease
 * expiry. Activation and refresh go through the API client: accepted licences pass
 * PersistSuccessfulEntitlement, persistent rejection codes write revocation state, and transient
 * failures fall back to CanUseGalroLia(false).
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared.Licensing
{
    /// <summary>
    /// Single enforcement authority for GalroLia licensing across Revit preloader and shared command execution.
    /// </summary>
    internal static class GalroLiaLicenseAuthority
    {
        /// <summary>
        /// Guards the static fields and the store reads and writes made in Initialize,
        /// CanUseGalroLia, PersistSuccessfulEntitlement and InvalidateCachedEntitlement; the
        /// session-token and API calls in RefreshNowAsync run outside it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set only at the end of Initialize while Sync is held; EnsureInitialized reads it without
        /// the lock, and a racing first caller that enters Initialize returns at the early check.
        /// </summary>
        private static bool _initialized;
        private static GalroLiaLicensingStore _store;
        private static GalroLiaLicensingApiClient _api;
        private static DeviceKeyMaterial _deviceKeys;
        private static string _installationId;
        private static string _fingerprintHash;
        private static string _devicePublicKeySha256;
        private static string _clientVersion;
        private static string _activeRevitVersion;
        /// <summary>
        /// Parsed signed licence from the store or from the last accepted server response; null
        /// means no usable licence, and CanUseGalroLia tries one reload from the store when it
        /// finds it null.
        /// </summary>
        private static VerifiedLicence _cachedVerified;
        /// <summary>
        /// Either 0 or 1: TryBackgroundRefresh swaps it from 0 to 1 before queuing work and the
        /// queued work resets it to 0, so at most one background refresh item runs at a time.
        /// </summary>
        private static int _refreshInFlight;

        /// <summary>
        /// Repeated calls return at the initialized check without touching the store; app is null
        /// when reached through EnsureInitialized, which makes ResolveActiveRevitVersion return its
        /// fallback.
        /// </summary>
        public static void Initialize(UIControlledApplication app)
        {
            lock (Sync)
            {
                if (_initialized)
                    return;

                _store = new GalroLiaLicensingStore();
                _api = new GalroLiaLicensingApiClient();
                // The store's get-or-create calls supply the identity, and these fields keep it
                // for the rest of the process, so every later claim check and request uses the
                // same values.
                _installationId = _store.GetOrCreateInstallationId();
                _fingerprintHash = _store.GetOrCreateFingerprintHash();
                _deviceKeys = _store.GetOrCreateDeviceKeyPair();
                // Hashes the wire PEM when one is present and otherwise the canonical PEM; the
                // result is compared with the device meta below and passed to every ValidateClaims
                // call.
                _devicePublicKeySha256 = _store.ComputeDevicePublicKeySha256(_deviceKeys.WirePublicPem ?? _deviceKeys.CanonicalPublicPem);
                _clientVersion = ResolveClientVersion();
                _activeRevitVersion = ResolveActiveRevitVersion(app);

                var meta = _store.LoadDeviceMeta();
                // Metadata is rewritten when none is stored or when any of the four identity
                // values differs, for example when a new key pair changes DevicePublicKeySha256.
                if (meta == null
                    || !string.Equals(meta.InstallationId, _installationId, StringComparison.Ordinal)
                    || !string.Equals(meta.FingerprintHash, _fingerprintHash, StringComparison.Ordinal)
                    || !string.Equals(meta.FingerprintAlgorithm, "GalroLia.DeviceFingerprint.v1", StringComparison.Ordinal)
                    || !string.Equals(meta.DevicePublicKeySha256, _devicePublicKeySha256, StringComparison.Ordinal))
                {
                    _store.SaveDeviceMeta(new DeviceMeta
                    {
                        InstallationId = _installationId,
                        FingerprintHash = _fingerprintHash,
                        FingerprintAlgorithm = "GalroLia.DeviceFingerprint.v1",
                        DevicePublicKeySha256 = _devicePublicKeySha256,
                        CreatedUtc = meta != null && meta.CreatedUtc != default(DateTime) ? meta.CreatedUtc : DateTime.UtcNow
                    });
                }

                // Sync is already held here, so the unlocked loader is used; a missing or
                // unverifiable cache leaves _cachedVerified null without throwing.
                TryLoadCachedLicenceUnlocked();
                _initialized = true;
            }

            // Runs outside the lock because RefreshNowAsync later re-enters CanUseGalroLia,
            // which takes the lock itself.
            TryBackgroundRefresh();
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides the result:
        /// revocation, missing licence, clock rollback, claims, lease expiry. With
        /// allowBackgroundRefresh false, a refresh is never queued even when one is due.
        /// </summary>
        public static LicenceGateResult CanUseGalroLia(bool allowBackgroundRefresh = true)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // The revocation state is read from the store on every call, so a rejection
                // persisted during activation or refresh denies access on the next check even if
                // the cached licence is still valid.
                var revocation = _store.LoadRevocationState();
                if (revocation != null && revocation.ExplicitlyRevoked)
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.ExplicitlyRevoked,
                        Message = FormatRevocationMessage(revocation),
                        ShouldOfferActivation = true,
                        ShouldAttemptBackgroundRefresh = false
                    };
                }

                // Reload picks up a licence saved since the last load; after
                // InvalidateCachedEntitlement the stored copy is also cleared, so the reload finds
                // nothing.
                if (_cachedVerified == null)
                    TryLoadCachedLicenceUnlocked();

                if (_cachedVerified == null)
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.NeedsActivation,
                        Message = "GalroLia requires activation. Sign in with your licensed email to continue.",
                        ShouldOfferActivation = true,
                        ShouldAttemptBackgroundRefresh = !string.IsNullOrEmpty(_store.LoadSessionToken())
                    };
                }

                // Runs before the expiry test, which compares against the current clock; a clock
                // set backwards could otherwise make an expired lease look current.
                var clockCheck = EvaluateClock(_cachedVerified);
                if (clockCheck.RollbackDetected)
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.ClockRollback,
                        Message = "System clock appears to have moved backwards relative to the last validated licence. Correct the clock and refresh online.",
                        Licence = _cachedVerified,
                        ShouldOfferActivation = true,
                        ShouldAttemptBackgroundRefresh = false
                    };
                }

                string claimError;
                // ValidateClaims reports a failure only through claimError; null means every claim
                // passed.
                GalroLiaSignedLicenceVerifier.ValidateClaims(_cachedVerified, _installationId, _fingerprintHash, _devicePublicKeySha256, _activeRevitVersion, out claimError);
                // Device keywords are tested before "allowed_revit", so an error naming both
                // "installation" and "allowed_revit" maps to DeviceMismatch, and an error with
                // neither maps to InvalidSignature.
                if (claimError != null)
                {
                    // Surface the cause of the first failing claim check so the prompt explains why
                    // the licence cannot be used (device mismatch, unsupported Revit, or other claim failure).
                    var failureState = claimError != null &&
                                       (claimError.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        claimError.IndexOf("installation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        claimError.IndexOf("device_public", StringComparison.OrdinalIgnoreCase) >= 0)
                        ? LicenceEntitlementState.DeviceMismatch
                        : (claimError != null && claimError.IndexOf("allowed_revit", StringComparison.OrdinalIgnoreCase) >= 0
                            ? LicenceEntitlementState.RevitUnsupported
                            : LicenceEntitlementState.InvalidSignature);
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = failureState,
                        Message = "Licence validation failed: " + claimError,
                        Licence = _cachedVerified,
                        ShouldOfferActivation = true,
                        ShouldAttemptBackgroundRefresh = false
                    };
                }

                var now = GalroLiaTime.UtcNow;
                // The comparison is inclusive: at exactly ExpiresAtUtc access is refused. A
                // refresh is still suggested, because a successful online refresh replaces the
                // lease.
                if (now >= _cachedVerified.ExpiresAtUtc)
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.OfflineGraceExpired,
                        Message = "Your GalroLia licence lease has expired. Connect to the internet to refresh entitlement.",
                        Licence = _cachedVerified,
                        ShouldOfferActivation = true,
                        ShouldAttemptBackgroundRefresh = true
                    };
                }

                // Between RecommendedRefreshUtc and ExpiresAtUtc access is granted but reported as
                // RenewalSoon, e.g. refresh at day 7 and expiry at day 14 gives RenewalSoon on day
                // 10.
                var refreshDue = now >= _cachedVerified.RecommendedRefreshUtc;
                // TryBackgroundRefresh only queues a thread-pool item, so the refresh does not run
                // under this lock; its own gate checks wait for Sync.
                if (refreshDue && allowBackgroundRefresh)
                    TryBackgroundRefresh();

                // Recorded only when access is granted, giving EvaluateClock a reference point for
                // detecting a later backwards clock.
                UpdateClockOnValidUse(_cachedVerified, now);

                return new LicenceGateResult
                {
                    CanUse = true,
                    State = refreshDue ? LicenceEntitlementState.RenewalSoon : LicenceEntitlementState.Active,
                    Message = refreshDue ? "Licence valid; refresh recommended." : "Licence valid.",
                    Licence = _cachedVerified,
                    ShouldOfferActivation = false,
                    ShouldAttemptBackgroundRefresh = refreshDue
                };
            }
        }

        /// <summary>
        /// Builds the identity sent to the server with activation and refresh; the hash is computed
        /// from the same PEM placed in the context.
        /// </summary>
        public static DeviceActivationContext CreateDeviceContext()
        {
            EnsureInitialized();
            // Uses the stored wire PEM when present and otherwise converts the canonical PEM to
            // wire form through the store helper.
            var canonicalPublicPem = _deviceKeys.WirePublicPem ?? GalroLiaLicensingStore.GetDevicePublicKeyWirePem(_deviceKeys.CanonicalPublicPem);
            return new DeviceActivationContext
            {
                InstallationId = _installationId,
                FingerprintHash = _fingerprintHash,
                CanonicalPublicPem = canonicalPublicPem,
                DevicePublicKeySha256 = _store.ComputeDevicePublicKeySha256(canonicalPublicPem),
                ClientVersion = _clientVersion,
                ActiveRevitVersion = _activeRevitVersion,
                DeviceLabel = Environment.MachineName
            };
        }

        /// <summary>
        /// Passes straight through to the API client; any exception it throws reaches the caller
        /// unchanged.
        /// </summary>
        public static async Task<RequestCodeResult> RequestActivationCodeAsync(string email, CancellationToken ct = default(CancellationToken))
        {
            EnsureInitialized();
            return await _api.RequestCodeAsync(email, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Outcomes: network loss and 5xx give NeedsActivation without touching stored state, the
        /// device limit gives a message only, persistent codes persist a revocation, and other
        /// failures report an invalid code; success goes through PersistSuccessfulEntitlement.
        /// </summary>
        public static async Task<LicenceGateResult> CompleteActivationAsync(string email, string challengeId, string code, CancellationToken ct = default(CancellationToken))
        {
            EnsureInitialized();
            var ctx = CreateDeviceContext();

            if (string.IsNullOrWhiteSpace(challengeId))
            {
                // No active challenge means the code was never issued/stored, so stop locally with a clear instruction.
                return new LicenceGateResult
                {
                    CanUse = false,
                    State = LicenceEntitlementState.NeedsActivation,
                    Message = "GalroLia could not start verification. Please request a new code.",
                    ShouldOfferActivation = true
                };
            }

            VerifyCodeResult result;
            try
            {
                // Only exceptions the API client classes as network failures become a result; any
                // other exception is rethrown to the caller.
                result = await _api.VerifyCodeAsync(email, challengeId, code, ctx, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (GalroLiaLicensingApiClient.IsNetworkFailure(ex))
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.NeedsActivation,
                        Message = "Network unavailable during activation. Check your connection and try again.",
                        ShouldOfferActivation = true
                    };
                }
                throw;
            }

            if (!result.Ok)
            {
                // A missing error object gives a null code, which no branch below matches, so it
                // ends in the generic invalid-code result.
                var code0 = result.Error != null ? result.Error.Code : null;

                // 5xx is a transient server condition, not a wrong code and not a network loss. Map it
                // before the persistent-rejection branch so it can never revoke the cached licence.
                if (GalroLiaLicensingApiClient.IsServiceFailureStatus(result.StatusCode))
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.NeedsActivation,
                        Message = FormatApiError(result.Error, "Licensing service temporarily unavailable. Try again shortly."),
                        ShouldOfferActivation = true
                    };
                }

                // Checked before the persistent branch and writes nothing, so an existing cached
                // licence and session stay usable.
                if (IsDeviceLimitReached(code0))
                {
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.NeedsActivation,
                        Message = "This GalroLia subscription has reached its device limit. Remove an existing device from your account, then activate again.",
                        ShouldOfferActivation = true
                    };
                }

                // Only these are authoritative enough to persist a local stale state. Everything
                // else must NOT overwrite an otherwise valid cached licence — the user can simply
                // request a fresh code.
                if (IsPersistentEntitlementRejection(code0))
                {
                    // Once saved, the revocation makes each later CanUseGalroLia return
                    // ExplicitlyRevoked until PersistSuccessfulEntitlement clears it.
                    PersistAuthoritativeRejection(result.Error, code0);
                    // The four codes here are the same set IsPersistentEntitlementRejection
                    // accepts, so every persistent rejection also drops the in-memory licence and
                    // its stored copy.
                    if (string.Equals(code0, "DEVICE_REVOKED", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(code0, "DEVICE_IDENTITY_MISMATCH", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(code0, "LICENCE_INACTIVE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(code0, "SUBSCRIPTION_INACTIVE", StringComparison.OrdinalIgnoreCase))
                    {
                        InvalidateCachedEntitlement();
                    }
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = MapRejectionState(code0),
                        Message = FormatApiError(result.Error, "Activation rejected."),
                        ShouldOfferActivation = true
                    };
                }

                // A wrong / expired / already-used activation code is NOT a persistent entitlement
                // state, so it must not destroy a still-valid cached licence. Tell the user the
                // code is invalid; they can request another.
                return new LicenceGateResult
                {
                    CanUse = false,
                    State = LicenceEntitlementState.NeedsActivation,
                    Message = FormatActivationFailureMessage(result.Error, result.Raw),
                    ShouldOfferActivation = true
                };
            }

            // The licence in the response is still verified and claim-checked locally before
            // anything is stored.
            return PersistSuccessfulEntitlement(result.LicenceJson, result.SessionToken);
        }

        /// <summary>
        /// Callers include the background worker, which ignores its result. Every fallback path
        /// calls CanUseGalroLia(false), so a failed refresh reports the cached licence's current
        /// state without queuing another refresh.
        /// </summary>
        public static async Task<LicenceGateResult> RefreshNowAsync(CancellationToken ct = default(CancellationToken))
        {
            EnsureInitialized();
            // Read outside Sync; without a token no request is made.
            var session = _store.LoadSessionToken();
            if (string.IsNullOrEmpty(session))
            {
                return new LicenceGateResult
                {
                    CanUse = false,
                    State = LicenceEntitlementState.NeedsActivation,
                    Message = "No device session. Please activate GalroLia.",
                    ShouldOfferActivation = true
                };
            }

            try
            {
                var result = await _api.RefreshAsync(session, CreateDeviceContext(), ct).ConfigureAwait(false);
                if (!result.Ok)
                {
                    // The top-level ErrorCode is preferred; the code inside the error object is
                    // used only when it is null.
                    var code = result.ErrorCode ?? (result.Error != null ? result.Error.Code : null);

                    // 5xx is a transient server condition. Check this BEFORE the persistent-rejection
                    // branch so it cannot revoke a still-valid cached licence.
                    if (GalroLiaLicensingApiClient.IsServiceFailureStatus(result.StatusCode))
                    {
                        // False stops the fallback check from queuing a further refresh while this
                        // one is still running.
                        var verifiedAfterOutage = CanUseGalroLia(false);
                        if (verifiedAfterOutage.CanUse)
                        {
                            verifiedAfterOutage.Message = "Licensing service temporarily unavailable; continuing on current valid licence.";
                            return verifiedAfterOutage;
                        }
                        // Reported as OfflineGraceExpired whatever made the cached check fail,
                        // with the server's message when it supplied one.
                        return new LicenceGateResult
                        {
                            CanUse = false,
                            State = LicenceEntitlementState.OfflineGraceExpired,
                            Message = FormatApiError(result.Error, "Licensing service unavailable and no valid offline licence remains."),
                            ShouldOfferActivation = true
                        };
                    }

                    // A 401 counts as an expired session only when it carries no code; a 401 with
                    // another code goes on to the later branches.
                    if (string.Equals(code, "SESSION_EXPIRED", StringComparison.OrdinalIgnoreCase) || (result.StatusCode == 401 && string.IsNullOrEmpty(code)))
                    {
                        // Clearing the token first means a later RefreshNowAsync returns
                        // NeedsActivation at once and the gate stops suggesting background
                        // refreshes.
                        _store.ClearSessionToken();
                        var verified = CanUseGalroLia(false);
                        if (verified.CanUse)
                        {
                            verified.Message = "Device session expired. You can continue until the current licence lease ends, then re-activate online.";
                            // Access continues, but activation is offered because no further
                            // refresh can extend the lease without a token.
                            verified.ShouldOfferActivation = true;
                            return verified;
                        }
                        return new LicenceGateResult
                        {
                            CanUse = false,
                            State = LicenceEntitlementState.NeedsActivation,
                            Message = "Device session expired. Please sign in again.",
                            ShouldOfferActivation = true
                        };
                    }

                    if (IsPersistentEntitlementRejection(code))
                    {
                        PersistAuthoritativeRejection(result.Error, code);
                        // The persisted revocation and the cleared cache together deny access from
                        // here on, even before the old lease ends.
                        InvalidateCachedEntitlement();
                        return new LicenceGateResult
                        {
                            CanUse = false,
                            State = MapRejectionState(code),
                            Message = FormatApiError(result.Error, "Licence refresh rejected."),
                            ShouldOfferActivation = true
                        };
                    }

                    // Any other failure, such as an unknown code or an error without a code, falls
                    // back to the cached licence.
                    var recovered = CanUseGalroLia(false);
                    if (recovered.CanUse)
                    {
                        recovered.Message = "Refresh temporarily unavailable; continuing on current valid licence.";
                        return recovered;
                    }

                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.NeedsActivation,
                        Message = FormatApiError(result.Error, "Licence refresh failed."),
                        ShouldOfferActivation = true
                    };
                }

                // When the server sends no new session token, the current one is kept and passed
                // on.
                var nextSession = string.IsNullOrEmpty(result.SessionToken) ? session : result.SessionToken;
                return PersistSuccessfulEntitlement(result.LicenceJson, nextSession);
            }
            catch (Exception ex)
            {
                // Network failures become a result from the cached licence; any other exception is
                // rethrown, and on the background path the worker's catch absorbs it.
                if (GalroLiaLicensingApiClient.IsNetworkFailure(ex))
                {
                    var recovered = CanUseGalroLia(false);
                    if (recovered.CanUse)
                    {
                        recovered.Message = "Network unavailable; continuing on current valid licence.";
                        return recovered;
                    }
                    return new LicenceGateResult
                    {
                        CanUse = false,
                        State = LicenceEntitlementState.OfflineGraceExpired,
                        Message = "Network unavailable and no valid offline licence remains.",
                        ShouldOfferActivation = true
                    };
                }
                throw;
            }
        }

        /// <summary>
        /// The compare-exchange lets only one caller move the flag from 0 to 1; others return at
        /// once without queuing a duplicate refresh.
        /// </summary>
        public static void TryBackgroundRefresh()
        {
            if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
                return;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Blocks the pool thread until the refresh ends, so the flag is reset only
                    // after the whole refresh has finished.
                    RefreshNowAsync().GetAwaiter().GetResult();
                }
                catch
                {
                    // Offline refresh failures are safe during the lease window.
                }
                finally
                {
                    // Runs even when RefreshNowAsync throws, so a failed refresh does not block
                    // later ones.
                    Interlocked.Exchange(ref _refreshInFlight, 0);
                }
            });
        }

        /// <summary>
        /// VerifyAndParse runs outside Sync and nothing here catches its exceptions; activation
        /// lets them reach its caller, and refresh rethrows any that are not network failures.
        /// </summary>
        private static LicenceGateResult PersistSuccessfulEntitlement(string licenceJson, string sessionToken)
        {
            var verified = GalroLiaSignedLicenceVerifier.VerifyAndParse(licenceJson);
            string claimError;
            GalroLiaSignedLicenceVerifier.ValidateClaims(verified, _installationId, _fingerprintHash, _devicePublicKeySha256, _activeRevitVersion, out claimError);
            // On claim failure nothing is stored, so the previous licence, session token and
            // revocation state all remain.
            if (claimError != null)
            {
                return new LicenceGateResult
                {
                    CanUse = false,
                    State = LicenceEntitlementState.InvalidSignature,
                    Message = "Server returned a licence that failed local validation: " + claimError,
                    ShouldOfferActivation = true
                };
            }

            lock (Sync)
            {
                // The licence, the session token when non-empty, the cleared revocation and the
                // in-memory licence are all updated under Sync, so a gate check sees either the
                // old state or the new one.
                _store.SaveLicenceCacheJson(licenceJson);
                if (!string.IsNullOrEmpty(sessionToken))
                    _store.SaveSessionToken(sessionToken);
                _store.ClearRevocationState();
                _cachedVerified = verified;
                UpdateClockOnValidUse(verified, GalroLiaTime.UtcNow);
            }

            // A licence can verify and still be past expiry; it is stored anyway and reported as
            // Expired.
            var active = GalroLiaTime.UtcNow < verified.ExpiresAtUtc;
            return new LicenceGateResult
            {
                CanUse = active,
                State = active ? LicenceEntitlementState.Active : LicenceEntitlementState.Expired,
                Message = active ? "Licence activated." : "Licence received but already expired.",
                Licence = verified,
                ShouldOfferActivation = !active
            };
        }

        /// <summary>
        /// Records an authoritative server rejection locally. Only persistent entitlement codes
        /// are cached here (defence in depth — callers should also gate on
        /// <see cref="IsPersistentEntitlementRejection"/>), so a transient/mistyped failure can
        /// never overwrite an otherwise-valid licence.
        /// </summary>
        private static void PersistAuthoritativeRejection(LicensingApiError error, string code)
        {
            // Returns without saving when the code is not one of the persistent ones.
            if (!IsPersistentEntitlementRejection(code))
                return;

            _store.SaveRevocationState(new RevocationState
            {
                ExplicitlyRevoked = true,
                Code = code,
                Message = error != null ? (error.Message ?? error.Error) : null,
                RevokedAtUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// True only for server codes that represent a real, account-level entitlement loss.
        /// Anything else (wrong/expired activation code, rate limits, malformed input,
        /// transient network) must NOT permanently deny a user whose cached licence is
        /// still valid.
        /// </summary>
        private static bool IsPersistentEntitlementRejection(string code)
        {
            // Null or blank codes never count as persistent; the comparisons ignore case, so
            // "device_revoked" matches.
            if (string.IsNullOrWhiteSpace(code))
                return false;
            return string.Equals(code, "LICENCE_INACTIVE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(code, "SUBSCRIPTION_INACTIVE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(code, "DEVICE_IDENTITY_MISMATCH", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(code, "DEVICE_REVOKED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive exact match; null gives false.
        /// </summary>
        private static bool IsDeviceLimitReached(string code)
        {
            return string.Equals(code, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears both copies, so CanUseGalroLia's reload cannot bring the licence back from the
        /// store.
        /// </summary>
        private static void InvalidateCachedEntitlement()
        {
            lock (Sync)
            {
                _cachedVerified = null;
                _store.ClearLicenceCache();
            }
        }

        /// <summary>
        /// Every caller in this class passes only codes that passed
        /// IsPersistentEntitlementRejection, so the NeedsActivation fallback covers codes outside
        /// that set.
        /// </summary>
        private static LicenceEntitlementState MapRejectionState(string code)
        {
            if (string.Equals(code, "DEVICE_IDENTITY_MISMATCH", StringComparison.OrdinalIgnoreCase))
                return LicenceEntitlementState.DeviceMismatch;
            if (string.Equals(code, "DEVICE_REVOKED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "LICENCE_INACTIVE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "SUBSCRIPTION_INACTIVE", StringComparison.OrdinalIgnoreCase))
                return LicenceEntitlementState.ExplicitlyRevoked;
            return LicenceEntitlementState.NeedsActivation;
        }

        /// <summary>
        /// Callers must already hold Sync; both call sites do. Any exception, including a failed
        /// signature check, leaves null, so a corrupt cache behaves like no cache.
        /// </summary>
        private static void TryLoadCachedLicenceUnlocked()
        {
            try
            {
                var json = _store.LoadLicenceCacheJson();
                if (string.IsNullOrEmpty(json))
                {
                    _cachedVerified = null;
                    return;
                }
                _cachedVerified = GalroLiaSignedLicenceVerifier.VerifyAndParse(json);
            }
            catch
            {
                _cachedVerified = null;
            }
        }

        private sealed class ClockCheckResult
        {
            public bool RollbackDetected;
        }

        /// <summary>
        /// Flags rollback on any of three tests with tolerance. Example: LastObservedUtc 12:00 and
        /// now 11:40 is 1200 seconds behind, over 900, so rollback; now 11:50 is 600 and passes.
        /// Now earlier than LastKnownValidUtc minus 15 minutes, or IssuedAtUtc more than 30 minutes
        /// ahead of now, also flags.
        /// </summary>
        private static ClockCheckResult EvaluateClock(VerifiedLicence licence)
        {
            var state = _store.LoadClockState();
            var now = GalroLiaTime.UtcNow;
            var result = new ClockCheckResult();

            if (state.LastObservedUtc.HasValue && (state.LastObservedUtc.Value - now).TotalSeconds > 900)
                result.RollbackDetected = true;
            if (state.LastKnownValidUtc.HasValue && now < state.LastKnownValidUtc.Value.AddSeconds(-900))
                result.RollbackDetected = true;
            if (licence != null && licence.IssuedAtUtc > now.AddMinutes(30))
                result.RollbackDetected = true;

            return result;
        }

        /// <summary>
        /// LastObservedUtc is always overwritten; LastKnownValidUtc only moves forward and is
        /// capped at the licence expiry. Example: expiry 10:00 and now 10:05, reachable here for an
        /// already-expired licence from the server, stores 10:00.
        /// </summary>
        private static void UpdateClockOnValidUse(VerifiedLicence licence, DateTime nowUtc)
        {
            var state = _store.LoadClockState();
            state.LastObservedUtc = nowUtc;
            if (!state.LastKnownValidUtc.HasValue || nowUtc > state.LastKnownValidUtc.Value)
                state.LastKnownValidUtc = nowUtc;
            if (licence != null && state.LastKnownValidUtc.HasValue && state.LastKnownValidUtc.Value > licence.ExpiresAtUtc)
                state.LastKnownValidUtc = licence.ExpiresAtUtc;
            _store.SaveClockState(state);
        }

        /// <summary>
        /// Three forms: code plus server text, code only with a renewal hint, or a generic revoked
        /// message when no code is stored.
        /// </summary>
        private static string FormatRevocationMessage(RevocationState state)
        {
            var code = state != null ? state.Code : null;
            var serverMessage = state != null ? state.Message : null;
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(serverMessage))
                return "GalroLia licence inactive (" + code + "): " + serverMessage;
            if (!string.IsNullOrEmpty(code))
                return "GalroLia licence inactive (" + code + "). Please renew or re-activate.";
            return "GalroLia licence was revoked. Please activate again with an active subscription.";
        }

        /// <summary>
        /// Precedence is Message, then Error, then Code, then the fallback; empty strings are
        /// skipped.
        /// </summary>
        private static string FormatApiError(LicensingApiError error, string fallback)
        {
            if (error != null)
            {
                if (!string.IsNullOrEmpty(error.Message))
                    return error.Message;
                if (!string.IsNullOrEmpty(error.Error))
                    return error.Error;
                if (!string.IsNullOrEmpty(error.Code))
                    return error.Code;
            }
            return fallback;
        }

        /// <summary>
        /// Tries the structured error first, then an error parsed from the raw response body, and
        /// finally a generic invalid-code message.
        /// </summary>
        private static string FormatActivationFailureMessage(LicensingApiError error, string raw)
        {
            var message = FormatApiError(error, null);
            if (!string.IsNullOrEmpty(message))
                return message;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var parsed = LicensingApiError.TryParse(raw);
                var parsedMessage = FormatApiError(parsed, null);
                if (!string.IsNullOrEmpty(parsedMessage))
                    return parsedMessage;
            }
            return "Activation failed. Check the one-time code and try again.";
        }

        /// <summary>
        /// Unlocked check; passing a null app makes the Revit version resolve to its fallback.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
                return;
            Initialize(null);
        }

        /// <summary>
        /// Falls back to "1.0.0" when the assembly has no version or the lookup throws.
        /// </summary>
        private static string ResolveClientVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString() : "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Traces: "2021.1" gives "2021", "2026.x" gives "2026.4", "2024" is returned unchanged. A
        /// null app, an empty version or any exception gives "2021".
        /// </summary>
        private static string ResolveActiveRevitVersion(UIControlledApplication app)
        {
            try
            {
                if (app != null && !string.IsNullOrEmpty(app.ControlledApplication.VersionNumber))
                {
                    var version = app.ControlledApplication.VersionNumber;
                    if (version.StartsWith("2021", StringComparison.Ordinal))
                        return "2021";
                    if (version.StartsWith("2026", StringComparison.Ordinal))
                        return "2026.4";
                    return version;
                }
            }
            catch
            {
            }
            return "2021";
        }
    }
}
