/*
 * Manages per-user licensing state on disk. It keeps a generated installation id, a device
 * fingerprint from the machine's MachineGuid and the user's SID, and an RSA device key pair.
 * DPAPI-protected files hold the session token, licence cache, clock and revocation state, beside
 * a plain JSON device meta file. The constructor fixes and creates the root folder, and each
 * get-or-create method reuses what is on disk before generating anything. Load methods for
 * protected files swallow read and decrypt failures and return null or a default object, so a
 * missing file looks the same as an unreadable one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Security.Principal;

namespace RevitAIPlugin.Shared.Licensing
{
    internal sealed class GalroLiaLicensingStore
    {
        public const string ProductFolderName = "GalroLia";
        public const string LicensingFolderName = "Licensing";
        /// <summary>Schema id embedded in the fingerprint preimage; must match server <c>fingerprint_algorithm</c> checks.</summary>
        public const string FingerprintAlgorithmVersion = "GalroLia.DeviceFingerprint.v1";

        /// <summary>
        /// %LOCALAPPDATA%\GalroLia\Licensing
        /// </summary>
        public string RootDirectory { get; private set; }

        /// <summary>
        /// Every path lives under %LOCALAPPDATA%\GalroLia\Licensing, so each Windows user gets
        /// separate state.
        /// </summary>
        public string InstallationIdPath { get { return Path.Combine(RootDirectory, "installation_id.txt"); } }
        /// <summary>
        /// Holds a copy of the last computed fingerprint, which GetOrCreateFingerprintHash only
        /// writes and never returns.
        /// </summary>
        public string FingerprintPath { get { return Path.Combine(RootDirectory, "fingerprint.txt"); } }
        public string DevicePublicPemPath { get { return Path.Combine(RootDirectory, "device_public.pem"); } }
        /// <summary>
        /// Holds the CSP blob of the private key, encrypted with GalroLiaDpapi, so only the same
        /// Windows user can read it back.
        /// </summary>
        public string DevicePrivateProtectedPath { get { return Path.Combine(RootDirectory, "device_private.dpapi"); } }
        public string SessionTokenProtectedPath { get { return Path.Combine(RootDirectory, "session_token.dpapi"); } }
        public string LicenceCacheProtectedPath { get { return Path.Combine(RootDirectory, "licence_cache.dpapi"); } }
        public string ClockStateProtectedPath { get { return Path.Combine(RootDirectory, "clock_state.dpapi"); } }
        public string RevocationProtectedPath { get { return Path.Combine(RootDirectory, "revocation.dpapi"); } }
        /// <summary>
        /// Written as plain indented JSON, not DPAPI-protected.
        /// </summary>
        public string DeviceMetaPath { get { return Path.Combine(RootDirectory, "device_meta.json"); } }

        public GalroLiaLicensingStore()
        {
            // LocalApplicationData is per user, so one machine yields a separate folder for each
            // Windows account.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            RootDirectory = Path.Combine(local, ProductFolderName, LicensingFolderName);
            EnsureDirectory();
        }

        public void EnsureDirectory()
        {
            if (!Directory.Exists(RootDirectory)) Directory.CreateDirectory(RootDirectory);
        }

        /// <summary>
        /// The id is plain text. A missing, empty or whitespace-only file gets a fresh 36-character
        /// hyphenated GUID that replaces it, and later calls return that same value.
        /// </summary>
        public string GetOrCreateInstallationId()
        {
            EnsureDirectory();
            if (File.Exists(InstallationIdPath))
            {
                string v = File.ReadAllText(InstallationIdPath).Trim();
                if (!String.IsNullOrEmpty(v)) return v;
            }
            string created = Guid.NewGuid().ToString("D");
            // Encoding.UTF8 writes a byte order mark, which File.ReadAllText detects and drops, so
            // the value reads back unchanged.
            File.WriteAllText(InstallationIdPath, created, Encoding.UTF8);
            return created;
        }

        public string GetOrCreateFingerprintHash()
        {
            EnsureDirectory();
            // IMPORTANT: fingerprint must be stable per Windows user/machine.
            string computed = ComputeFingerprintHash();
            // The file is rewritten only when it is missing or differs, which avoids a write on
            // each call.
            bool shouldWrite = true;
            if (File.Exists(FingerprintPath))
            {
                string cached = File.ReadAllText(FingerprintPath).Trim();
                if (String.Equals(cached, computed, StringComparison.Ordinal)) shouldWrite = false;
            }
            if (shouldWrite) File.WriteAllText(FingerprintPath, computed, Encoding.UTF8);
            return computed;
        }

        public static string ComputeFingerprintHash()
        {
            var machineGuid = ReadMachineGuidRequired();
            var userSid = ReadCurrentUserSidRequired();
            // The version prefix is hashed too, so changing FingerprintAlgorithmVersion changes
            // every fingerprint. The result is 64 lowercase hex characters.
            string preimage = FingerprintAlgorithmVersion + "|" + machineGuid + "|" + userSid;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(preimage));
                return ToLowerHex(hash);
            }
        }

        internal static string ToLowerHex(byte[] data)
        {
            if (data == null || data.Length == 0) return String.Empty;
            var sb = new StringBuilder(data.Length * 2);
            // Writes two lowercase hex digits per byte: 0A FF gives "0aff". Null or empty input
            // gives an empty string.
            for (int i = 0; i < data.Length; i++) sb.Append(data[i].ToString("x2"));
            return sb.ToString();
        }

        private static string ReadMachineGuidRequired()
        {
            try
            {
                // Read from HKEY_LOCAL_MACHINE, so the value is shared by all users and the SID
                // supplies the per-user part.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null) throw new InvalidOperationException("Cannot read Windows MachineGuid (Cryptography registry key missing).");
                    object v = key.GetValue("MachineGuid");
                    string s = v == null ? null : Convert.ToString(v);
                    if (String.IsNullOrWhiteSpace(s)) throw new InvalidOperationException("Cannot read Windows MachineGuid (value empty).");
                    return s.Trim();
                }
            }
            catch (InvalidOperationException)
            {
                // This method's own messages pass through unchanged. Any other exception, such as
                // a security or IO error, is wrapped, so callers only ever see
                // InvalidOperationException.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Cannot read Windows MachineGuid for GalroLia device fingerprint.", ex);
            }
        }

        private static string ReadCurrentUserSidRequired()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    // A missing or blank SID is treated as a failure rather than being hashed as
                    // empty.
                    if (id == null || id.User == null) throw new InvalidOperationException("Cannot resolve current Windows user SID.");
                    string sid = id.User.Value;
                    if (String.IsNullOrWhiteSpace(sid)) throw new InvalidOperationException("Current Windows user SID is empty.");
                    return sid.Trim();
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Cannot read current Windows user SID for GalroLia device fingerprint.", ex);
            }
        }

        public DeviceKeyMaterial GetOrCreateDeviceKeyPair()
        {
            EnsureDirectory();
            // Reuse needs both files present and both non-empty. Otherwise a new pair is generated
            // and overwrites whichever file exists, which changes the device public key and its
            // hash.
            if (File.Exists(DevicePublicPemPath) && File.Exists(DevicePrivateProtectedPath))
            {
                string pem0 = File.ReadAllText(DevicePublicPemPath, Encoding.UTF8);
                // Not wrapped in a try, so a blob written by another user, or a corrupted one,
                // throws CryptographicException here instead of leading to regeneration.
                byte[] blob0 = GalroLiaDpapi.ReadProtectedBytes(DevicePrivateProtectedPath);
                if (!String.IsNullOrEmpty(pem0) && blob0 != null && blob0.Length > 0)
                {
                    // Re-canonicalised, so a file with CRLF endings or extra whitespace still
                    // yields the exact text returned at creation.
                    string canonical = GalroLiaRsaPem.NormalizePublicKeyPem(pem0);
                    return new DeviceKeyMaterial
                    {
                        CanonicalPublicPem = canonical,
                        WirePublicPem = GetDevicePublicKeyWirePem(canonical),
                        PrivateKeyBlob = blob0
                    };
                }
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Keeps the CSP from storing the key in a persistent container, so the protected
                // blob is the only lasting copy.
                rsa.PersistKeyInCsp = false;
                string pem = GalroLiaRsaPem.ExportSubjectPublicKeyInfoPem(rsa);
                pem = GalroLiaRsaPem.NormalizePublicKeyPem(pem);
                // Passing true includes the private parameters. The blob reaches disk only after
                // DPAPI protection.
                byte[] privateBlob = rsa.ExportCspBlob(true);
                // UTF8Encoding(false) writes no byte order mark, so the file holds exactly the
                // canonical text.
                File.WriteAllText(DevicePublicPemPath, pem, new UTF8Encoding(false));
                GalroLiaDpapi.WriteProtectedBytes(DevicePrivateProtectedPath, privateBlob);
                return new DeviceKeyMaterial
                {
                    CanonicalPublicPem = pem,
                    WirePublicPem = GetDevicePublicKeyWirePem(pem),
                    PrivateKeyBlob = privateBlob
                };
            }
        }

        /// <summary>
        /// PEM text sent in JSON as <c>device_public_key_pem</c>: the trimmed PEM, or null when empty.
        /// </summary>
        public static string GetDevicePublicKeyWirePem(string devicePublicPem)
        {
            if (devicePublicPem == null) return null;
            string t = devicePublicPem.Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>
        /// Stable device binding: base64url SHA-256 of the <see cref="GetDevicePublicKeyWirePem"/> output.
        /// </summary>
        public string ComputeDevicePublicKeySha256(string devicePublicPem)
        {
            // Hashes the PEM text, not the DER key, so line endings and label text affect the
            // result. Null or blank input hashes the empty string, and trimming removes the final
            // newline that WrapPem adds.
            string normalized = GetDevicePublicKeyWirePem(devicePublicPem) ?? string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                return GalroLiaBase64Url.Encode(hash);
            }
        }

        public void SaveSessionToken(string token)
        {
            // Null or empty input deletes the stored token instead of writing an empty protected
            // file.
            if (String.IsNullOrEmpty(token))
            {
                ClearSessionToken();
                return;
            }
            GalroLiaDpapi.WriteProtectedUtf8(SessionTokenProtectedPath, token);
        }

        public string LoadSessionToken()
        {
            // Returns null when the file is missing, and a decrypt or decode failure is also
            // swallowed into null.
            try { return GalroLiaDpapi.ReadProtectedUtf8(SessionTokenProtectedPath); }
            catch { return null; }
        }

        public void ClearSessionToken()
        {
            TryDelete(SessionTokenProtectedPath);
        }

        public void SaveLicenceCacheJson(string rawJson)
        {
            // Empty input clears the cache, as with the session token.
            if (String.IsNullOrEmpty(rawJson))
            {
                ClearLicenceCache();
                return;
            }
            GalroLiaDpapi.WriteProtectedUtf8(LicenceCacheProtectedPath, rawJson);
        }

        public string LoadLicenceCacheJson()
        {
            try { return GalroLiaDpapi.ReadProtectedUtf8(LicenceCacheProtectedPath); }
            catch { return null; }
        }

        public void ClearLicenceCache()
        {
            TryDelete(LicenceCacheProtectedPath);
        }

        public ClockState LoadClockState()
        {
            try
            {
                string raw = GalroLiaDpapi.ReadProtectedUtf8(ClockStateProtectedPath);
                // A missing file, empty text, JSON null, a parse error or a decrypt failure each
                // produce a fresh default ClockState, which looks the same as first use.
                if (String.IsNullOrEmpty(raw)) return new ClockState();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClockState>(raw) ?? new ClockState();
            }
            catch { return new ClockState(); }
        }

        public void SaveClockState(ClockState state)
        {
            // Null is saved as a default state rather than skipped, so it overwrites what was
            // stored.
            if (state == null) state = new ClockState();
            string raw = Newtonsoft.Json.JsonConvert.SerializeObject(state);
            GalroLiaDpapi.WriteProtectedUtf8(ClockStateProtectedPath, raw);
        }

        public RevocationState LoadRevocationState()
        {
            try
            {
                // Uses the same fallbacks as LoadClockState: any read, decrypt or parse failure
                // gives a default RevocationState.
                string raw = GalroLiaDpapi.ReadProtectedUtf8(RevocationProtectedPath);
                if (String.IsNullOrEmpty(raw)) return new RevocationState();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<RevocationState>(raw) ?? new RevocationState();
            }
            catch { return new RevocationState(); }
        }

        public void SaveRevocationState(RevocationState state)
        {
            if (state == null) state = new RevocationState();
            string raw = Newtonsoft.Json.JsonConvert.SerializeObject(state);
            GalroLiaDpapi.WriteProtectedUtf8(RevocationProtectedPath, raw);
        }

        public void ClearRevocationState()
        {
            TryDelete(RevocationProtectedPath);
        }

        public void SaveDeviceMeta(DeviceMeta meta)
        {
            // Null is ignored, unlike in the state savers, so existing metadata stays untouched.
            if (meta == null) return;
            string raw = Newtonsoft.Json.JsonConvert.SerializeObject(meta, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(DeviceMetaPath, raw, new UTF8Encoding(false));
        }

        public DeviceMeta LoadDeviceMeta()
        {
            try
            {
                // Returns null for a missing file or unparsable JSON.
                if (!File.Exists(DeviceMetaPath)) return null;
                string raw = File.ReadAllText(DeviceMetaPath);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceMeta>(raw);
            }
            catch { return null; }
        }

        private static void TryDelete(string path)
        {
            // Deletion failures, such as a locked file, are swallowed, so the file may remain
            // after a Clear call.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
