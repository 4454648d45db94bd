/*
 * Plain data holders for device licensing: the device's key material, plus clock, revocation and
 * device-identity records. The JsonProperty attributes map each property to the snake_case name
 * that Newtonsoft.Json reads and writes.
 */
using System;

namespace RevitAIPlugin.Shared.Licensing
{
    internal sealed class DeviceKeyMaterial
    {
        public string CanonicalPublicPem { get; set; }
        public string WirePublicPem { get; set; }
        public byte[] PrivateKeyBlob { get; set; }
    }

    internal sealed class ClockState
    {
        /// <summary>
        /// Nullable, so a time that was never recorded serializes as null and stays distinct from a
        /// real timestamp.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("last_known_valid_utc")]
        public DateTime? LastKnownValidUtc { get; set; }

        [Newtonsoft.Json.JsonProperty("last_observed_utc")]
        public DateTime? LastObservedUtc { get; set; }

        public ClockState()
        {
        }
    }

    internal sealed class RevocationState
    {
        [Newtonsoft.Json.JsonProperty("explicitly_revoked")]
        public bool ExplicitlyRevoked { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }

        [Newtonsoft.Json.JsonProperty("revoked_at_utc")]
        public DateTime? RevokedAtUtc { get; set; }

        public RevocationState()
        {
        }
    }

    internal sealed class DeviceMeta
    {
        [Newtonsoft.Json.JsonProperty("installation_id")]
        public string InstallationId { get; set; }

        [Newtonsoft.Json.JsonProperty("fingerprint_hash")]
        public string FingerprintHash { get; set; }

        [Newtonsoft.Json.JsonProperty("fingerprint_algorithm")]
        public string FingerprintAlgorithm { get; set; }

        [Newtonsoft.Json.JsonProperty("device_public_key_sha256")]
        public string DevicePublicKeySha256 { get; set; }

        /// <summary>
        /// Non-nullable, so a missing created_utc deserializes to DateTime.MinValue rather than
        /// null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("created_utc")]
        public DateTime CreatedUtc { get; set; }
    }
}
