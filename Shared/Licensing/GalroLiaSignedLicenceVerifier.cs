/*
 * Checks a signed licence envelope against the server's RSA public key, then against product and
 * device rules. The key PEM is loaded once, from an embedded resource or a file on disk, imported
 * into an RSA object and cached in static fields under one lock. VerifyAndParse checks the format
 * and algorithm, decodes payload and signature from base64url, and verifies a PKCS#1 v1.5 SHA-256
 * signature over the decoded payload bytes before deserializing the payload. ValidateClaims takes
 * that result, compares its claims with fixed constants and the caller's device values, and
 * reports the first mismatch through an out string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace RevitAIPlugin.Shared.Licensing
{
    /// <summary>
    /// Verifies a GalroLia signed licence envelope using the embedded server public key.
    /// </summary>
    internal static class GalroLiaSignedLicenceVerifier
    {
        public const string ExpectedFormat = "GalroLia-Signed-License-v1";
        public const string ExpectedAlgorithm = "RSASSA-PKCS1-v1_5-SHA256";
        public const string ExpectedIssuer = "GalroLia Licensing API";
        public const string ExpectedProduct = "GalroLia";
        public const string ExpectedStripeMode = "live";
        public const int ExpectedLicenseVersion = 1;

        /// <summary>
        /// One lock guards both caches. GetServerPublicKey calls LoadEmbeddedServerPublicKeyPem
        /// while holding it, which works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private static readonly object Sync = new object();
        private static RSA _serverPublicKey;
        /// <summary>
        /// The cache test is IsNullOrEmpty, so a PEM source that reads as empty is looked up again
        /// on every call.
        /// </summary>
        private static string _serverPublicPem;

        /// <summary>
        /// Returns the server public key PEM text, from the embedded resource or a file fallback.
        /// </summary>
        public static string LoadEmbeddedServerPublicKeyPem()
        {
            lock (Sync)
            {
                if (!string.IsNullOrEmpty(_serverPublicPem))
                {
                    return _serverPublicPem;
                }

                Assembly assembly = typeof(GalroLiaSignedLicenceVerifier).Assembly;
                string[] names = assembly.GetManifestResourceNames();
                string resourceName = null;
                // Takes the first manifest resource whose name ends with the key file name,
                // ignoring case; EndsWith is used because manifest names carry a namespace and
                // folder prefix.
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith("galrolia-license-public.pem", StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = names[i];
                        break;
                    }
                }

                // With no embedded resource, it tries Resources/Licensing beside the assembly,
                // then a fixed absolute path, and throws if neither file exists.
                if (resourceName == null)
                {
                    string dir = Path.GetDirectoryName(assembly.Location) ?? string.Empty;
                    string fallbackPath = Path.Combine(dir, "Resources", "Licensing", "galrolia-license-public.pem");
                    if (!File.Exists(fallbackPath))
                    {
                        fallbackPath = @"C:\GalroLia\LicensingKeys\galrolia-license-public.pem";
                    }
                    if (!File.Exists(fallbackPath))
                    {
                        throw new InvalidOperationException("GalroLia server public key not found.");
                    }
                    _serverPublicPem = File.ReadAllText(fallbackPath, Encoding.UTF8);
                    return _serverPublicPem;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    _serverPublicPem = reader.ReadToEnd();
                }

                return _serverPublicPem;
            }
        }

        private static RSA GetServerPublicKey()
        {
            lock (Sync)
            {
                if (_serverPublicKey != null)
                {
                    return _serverPublicKey;
                }

                // The field is assigned only after a successful import, so a missing or malformed
                // key throws to the caller and the next call tries again.
                _serverPublicKey = GalroLiaRsaPem.ImportSubjectPublicKeyInfoPem(LoadEmbeddedServerPublicKeyPem());
                return _serverPublicKey;
            }
        }

        /// <summary>
        /// Parses the signed wrapper, verifies the RSA signature, and returns the inner payload object.
        /// </summary>
        public static VerifiedLicence VerifyAndParse(string rawJson)
        {
            // Bad envelopes raise InvalidOperationException with a reason. Malformed JSON instead
            // throws Newtonsoft's reader exception, while the literal "null" deserializes to null
            // and hits the next check.
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                throw new InvalidOperationException("Licence JSON is empty.");
            }

            SignedLicenceEnvelope envelope = JsonConvert.DeserializeObject<SignedLicenceEnvelope>(rawJson);
            if (envelope == null)
            {
                throw new InvalidOperationException("Licence JSON could not be parsed.");
            }

            // Format and algorithm must match exactly, including case.
            if (!string.Equals(envelope.Format, ExpectedFormat, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Unsupported licence format: " + envelope.Format);
            }

            if (!string.Equals(envelope.Algorithm, ExpectedAlgorithm, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Unsupported licence algorithm: " + envelope.Algorithm);
            }

            if (string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            {
                throw new InvalidOperationException("Licence payload/signature missing.");
            }

            byte[] payloadBytes = GalroLiaBase64Url.Decode(envelope.Payload);
            byte[] signatureBytes = GalroLiaBase64Url.Decode(envelope.Signature);

            RSA server = GetServerPublicKey();
            // The signature covers the payload bytes exactly as received, so the payload JSON is
            // deserialized only after those bytes are authenticated.
            if (!server.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new InvalidOperationException("Licence signature verification failed.");
            }

            string payloadJson = Encoding.UTF8.GetString(payloadBytes);
            SignedLicencePayload payload = JsonConvert.DeserializeObject<SignedLicencePayload>(payloadJson);
            if (payload == null)
            {
                throw new InvalidOperationException("Signed payload could not be deserialized.");
            }

            return new VerifiedLicence
            {
                Envelope = envelope,
                Payload = payload,
                PayloadBytes = payloadBytes,
                RawJson = rawJson
            };
        }

        /// <summary>
        /// Business-rule checks after signature verification.
        /// </summary>
        public static void ValidateClaims(
            VerifiedLicence licence,
            string installationId,
            string fingerprintHash,
            string devicePublicKeySha256,
            string currentRevitVersion,
            out string failureReason)
        {
            // A null failureReason means every check passed. The checks stop at the first failure,
            // in a fixed order: version, issuer, product, mode, identity fields, plan,
            // installation id, fingerprint, key hash, then Revit version.
            failureReason = null;
            SignedLicencePayload p = licence.Payload;

            if (p.LicenseVersion != ExpectedLicenseVersion)
            {
                failureReason = "license_version mismatch.";
                return;
            }

            if (!string.Equals(p.Issuer, ExpectedIssuer, StringComparison.Ordinal))
            {
                failureReason = "issuer mismatch.";
                return;
            }

            if (!string.Equals(p.Product, ExpectedProduct, StringComparison.Ordinal))
            {
                failureReason = "product mismatch.";
                return;
            }

            if (!string.Equals(p.StripeMode, ExpectedStripeMode, StringComparison.Ordinal))
            {
                failureReason = "stripe_mode must be live.";
                return;
            }

            if (string.IsNullOrWhiteSpace(p.AccountId) ||
                string.IsNullOrWhiteSpace(p.UserId) ||
                string.IsNullOrWhiteSpace(p.DeviceId) ||
                string.IsNullOrWhiteSpace(p.LeaseId))
            {
                failureReason = "required identity fields missing.";
                return;
            }

            if (!IsRecognisedPlan(p.Plan))
            {
                failureReason = "unrecognised plan: " + p.Plan;
                return;
            }

            // Comparison is exact and ordinal, and string.Equals treats two nulls as equal, so a
            // null installationId passes only when the payload's is also null.
            if (!string.Equals(p.InstallationId, installationId, StringComparison.Ordinal))
            {
                failureReason = "installation_id mismatch.";
                return;
            }

            if (!string.Equals(p.FingerprintHash, fingerprintHash, StringComparison.Ordinal))
            {
                failureReason = "fingerprint_hash mismatch.";
                return;
            }

            // The key-hash check is skipped when the caller passes null or empty, whereas
            // installation id and fingerprint are always compared.
            if (!string.IsNullOrEmpty(devicePublicKeySha256) &&
                !string.Equals(p.DevicePublicKeySha256, devicePublicKeySha256, StringComparison.Ordinal))
            {
                failureReason = "device_public_key_sha256 mismatch.";
                return;
            }

            if (!IsRevitVersionAllowed(p.AllowedRevitVersions, currentRevitVersion))
            {
                failureReason = "current Revit version not in allowed_revit_versions.";
                return;
            }
        }

        /// <summary>
        /// Trims and upper-cases before comparing, so " solo " is accepted, while "Pro", null and
        /// whitespace are rejected.
        /// </summary>
        public static bool IsRecognisedPlan(string plan)
        {
            if (string.IsNullOrWhiteSpace(plan))
            {
                return false;
            }

            string p = plan.Trim().ToUpperInvariant();
            return p == "SOLO" || p == "STUDIO";
        }

        /// <summary>
        /// A null or empty allowed list, or a blank current version, denies. Otherwise each entry
        /// is trimmed and compared ignoring case, so ["2024 ", "2025"] allows "2024".
        /// </summary>
        public static bool IsRevitVersionAllowed(IList<string> allowed, string current)
        {
            if (allowed == null || allowed.Count == 0)
            {
                return false;
            }

            string curNorm = NormalizeRevitVersion(current);
            if (string.IsNullOrEmpty(curNorm))
            {
                return false;
            }

            for (int i = 0; i < allowed.Count; i++)
            {
                if (string.Equals(NormalizeRevitVersion(allowed[i]), curNorm, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only trims, so "2024.1" never matches "2024"; blank input becomes an empty string, which
        /// IsRevitVersionAllowed rejects.
        /// </summary>
        public static string NormalizeRevitVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return string.Empty;
            }

            return version.Trim();
        }
    }
}
