/*
 * Converts RSA public keys between .NET RSAParameters and PEM text holding a DER
 * SubjectPublicKeyInfo, using a small hand-written DER encoder and reader, and wraps Windows DPAPI
 * for per-user encryption of bytes and files. Export builds the layers in this order: parameters
 * to two INTEGERs, then a SEQUENCE, a BIT STRING, an outer SEQUENCE with the fixed algorithm
 * prefix, and finally base64 lines. Import walks the same layers in reverse. The DPAPI helpers
 * share one entropy value, so data written by the Write methods can be read back only through the
 * matching Read methods, under the same Windows user.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace RevitAIPlugin.Shared.Licensing
{
    // --- PEM helpers ---
    internal static class GalroLiaRsaPem
    {
        /// <summary>
        /// Copied verbatim as the first element of every exported outer SEQUENCE. The parser reads
        /// that element but never compares it with these bytes, so any algorithm SEQUENCE is
        /// accepted on import.
        /// </summary>
        private static readonly byte[] RsaOidDer = new byte[]{ 0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00 };

        public static string ExportSubjectPublicKeyInfoPem(RSA rsa)
        {
            if (rsa == null) throw new ArgumentNullException(nameof(rsa));
            // Passing false exports only the modulus and exponent, so no private material reaches
            // the PEM.
            RSAParameters p = rsa.ExportParameters(false);
            byte[] spki = BuildSubjectPublicKeyInfo(p);
            return WrapPem("PUBLIC KEY", spki);
        }

        public static RSA ImportSubjectPublicKeyInfoPem(string pem)
        {
            byte[] der = DecodePem(pem, "PUBLIC KEY");
            RSAParameters p = ParseSubjectPublicKeyInfo(der);
            // The caller owns the returned RSA and must dispose it, as NormalizePublicKeyPem does.
            RSA rsa = RSA.Create();
            rsa.ImportParameters(p);
            return rsa;
        }

        /// <summary>
        /// Round-trips through RSAParameters so the same key yields identical text, whatever line
        /// breaks, surrounding text or integer padding the input had. The store canonicalises with
        /// this before the PEM is hashed or sent.
        /// </summary>
        public static string NormalizePublicKeyPem(string pem)
        {
            using (RSA rsa = ImportSubjectPublicKeyInfoPem(pem))
            {
                return ExportSubjectPublicKeyInfoPem(rsa);
            }
        }

        public static string WrapPem(string label, byte[] der)
        {
            string b64 = Convert.ToBase64String(der);
            var sb = new StringBuilder();
            sb.Append("-----BEGIN ").Append(label).AppendLine("-----");
            // Splits the base64 into 64-character lines. A 294-byte DER gives 392 characters,
            // which is six full lines and one line of 8.
            for (int i = 0; i < b64.Length; i += 64)
            {
                int len = Math.Min(64, b64.Length - i);
                sb.AppendLine(b64.Substring(i, len));
            }
            sb.Append("-----END ").Append(label).AppendLine("-----");
            // Line endings are forced to LF whatever Environment.NewLine is, and the text ends
            // with a newline after the END line.
            return sb.ToString().Replace("\r\n", "\n");
        }

        public static byte[] DecodePem(string pem, string expectedLabel)
        {
            if (String.IsNullOrEmpty(pem)) throw new ArgumentException("PEM is empty.");
            string begin = "-----BEGIN " + expectedLabel + "-----";
            string end = "-----END " + expectedLabel + "-----";
            // CRLF and bare CR become LF, so the label search and line removal work the same on
            // any input.
            string normalized = pem.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            int i0 = normalized.IndexOf(begin, StringComparison.Ordinal);
            int i1 = normalized.IndexOf(end, StringComparison.Ordinal);
            // Text before BEGIN or after END is ignored. The check fails if either label is
            // missing or END comes before BEGIN.
            if (i0 < 0 || i1 < 0 || i1 <= i0) throw new InvalidOperationException("PEM label not found: " + expectedLabel);
            // Only LF and spaces are removed from the body. Malformed base64 makes
            // Convert.FromBase64String throw FormatException.
            string inner = normalized.Substring(i0 + begin.Length, i1 - (i0 + begin.Length))
                .Replace("\n", String.Empty).Replace(" ", String.Empty).Trim();
            return Convert.FromBase64String(inner);
        }

        private static byte[] BuildSubjectPublicKeyInfo(RSAParameters p)
        {
            // Builds from the inside out: the SEQUENCE of two INTEGERs is wrapped in a BIT STRING,
            // then prefixed with the fixed algorithm bytes and wrapped in the outer SEQUENCE.
            byte[] rsaKey = EncodeBitString(EncodeRsaPublicKey(p.Modulus, p.Exponent));
            return EncodeSequence(Concat(RsaOidDer, rsaKey));
        }

        private static RSAParameters ParseSubjectPublicKeyInfo(byte[] spki)
        {
            using (MemoryStream outer = new MemoryStream(spki))
            {
                // Bytes after the outer SEQUENCE, and any elements after the BIT STRING inside it,
                // are never read, so they are ignored.
                byte[] seq = ReadTlv(outer, 0x30);
                using (MemoryStream inner = new MemoryStream(seq))
                {
                    ReadTlv(inner, 0x30); // algorithm
                    byte[] bits = ReadTlv(inner, 0x03);
                    // The first BIT STRING byte counts unused trailing bits. Only 0 is accepted
                    // because the key must be whole bytes, and that byte is dropped before
                    // parsing.
                    if (bits.Length < 1 || bits[0] != 0x00) throw new InvalidOperationException("Invalid SPKI BIT STRING.");
                    byte[] der = new byte[bits.Length - 1];
                    Buffer.BlockCopy(bits, 1, der, 0, der.Length);
                    return ParseRsaPublicKey(der);
                }
            }
        }

        private static RSAParameters ParseRsaPublicKey(byte[] der)
        {
            using (MemoryStream ms = new MemoryStream(der))
            {
                byte[] seq = ReadTlv(ms, 0x30);
                using (MemoryStream inner = new MemoryStream(seq))
                {
                    // The modulus comes first, then the exponent. Leading sign bytes are removed
                    // because RSAParameters expects unsigned big-endian values.
                    byte[] n = ReadTlv(inner, 0x02);
                    byte[] e = ReadTlv(inner, 0x02);
                    return new RSAParameters
                    {
                        Modulus = StripLeadingZero(n),
                        Exponent = StripLeadingZero(e)
                    };
                }
            }
        }

        private static byte[] EncodeRsaPublicKey(byte[] modulus, byte[] exponent)
        {
            byte[] n = EncodeInteger(modulus);
            byte[] e = EncodeInteger(exponent);
            return EncodeSequence(Concat(n, e));
        }

        private static byte[] EncodeInteger(byte[] value)
        {
            // Redundant zeros are removed first, so input that already carries a sign byte is not
            // padded twice. An empty value becomes a single 0x00.
            value = StripLeadingZero(value);
            if (value.Length == 0) value = new byte[] { 0x00 };
            // DER integers are signed, so a set top bit would read as negative. For example, C3 10
            // becomes 00 C3 10 and is encoded as 02 03 00 C3 10.
            if ((value[0] & 0x80) != 0)
            {
                byte[] padded = new byte[value.Length + 1];
                padded[0] = 0x00;
                Buffer.BlockCopy(value, 0, padded, 1, value.Length);
                value = padded;
            }
            return EncodeTlv(0x02, value);
        }

        private static byte[] EncodeBitString(byte[] data)
        {
            byte[] c = new byte[data.Length + 1];
            // The leading zero means no unused bits in the last byte, matching the check in
            // ParseSubjectPublicKeyInfo.
            c[0] = 0x00;
            Buffer.BlockCopy(data, 0, c, 1, data.Length);
            return EncodeTlv(0x03, c);
        }

        private static byte[] EncodeSequence(byte[] content)
        {
            return EncodeTlv(0x30, content);
        }

        private static byte[] EncodeTlv(byte tag, byte[] content)
        {
            byte[] len = EncodeLength(content.Length);
            byte[] result = new byte[1 + len.Length + content.Length];
            result[0] = tag;
            Buffer.BlockCopy(len, 0, result, 1, len.Length);
            Buffer.BlockCopy(content, 0, result, 1 + len.Length, content.Length);
            return result;
        }

        /// <summary>
        /// Uses the short form below 128; otherwise it writes 0x80 plus the count of length bytes.
        /// For example, 200 gives 81 C8 and 270 gives 82 01 0E. At most three length bytes are
        /// produced, matching what ReadLength accepts.
        /// </summary>
        private static byte[] EncodeLength(int length)
        {
            if (length < 128) return new byte[] { (byte)length };
            if (length <= 0xFF) return new byte[] { 0x81, (byte)length };
            if (length <= 0xFFFF) return new byte[] { 0x82, (byte)((length >> 8) & 0xFF), (byte)(length & 0xFF) };
            return new byte[] { 0x83, (byte)((length >> 16) & 0xFF), (byte)((length >> 8) & 0xFF), (byte)(length & 0xFF) };
        }

        private static byte[] ReadTlv(Stream s, byte expectedTag)
        {
            // ReadByte returns -1 at the end of the stream, which never equals a tag, so truncated
            // input fails here as a tag mismatch.
            int tag = s.ReadByte();
            if (tag != expectedTag) throw new InvalidOperationException("ASN.1 tag mismatch. Expected 0x" + expectedTag.ToString("X2") + " got 0x" + tag.ToString("X2"));
            int len = ReadLength(s);
            byte[] content = new byte[len];
            int read = s.Read(content, 0, len);
            if (read != len) throw new InvalidOperationException("ASN.1 truncated.");
            return content;
        }

        private static int ReadLength(Stream s)
        {
            int first = s.ReadByte();
            if (first < 0) throw new InvalidOperationException("ASN.1 length truncated.");
            if ((first & 0x80) == 0) return first;
            int octets = first & 0x7F;
            // Rejects the indefinite form (0x80) and lengths needing more than three bytes, which
            // keeps the total within int range.
            if (octets == 0 || octets > 3) throw new InvalidOperationException("ASN.1 length unsupported.");
            int total = 0;
            for (int i = 0; i < octets; i++)
            {
                int b = s.ReadByte();
                if (b < 0) throw new InvalidOperationException("ASN.1 length truncated.");
                total = (total << 8) | b;
            }
            return total;
        }

        private static byte[] StripLeadingZero(byte[] data)
        {
            if (data == null || data.Length == 0) return new byte[0];
            int idx = 0;
            while (idx < data.Length - 1 && data[idx] == 0x00) idx++;
            // Returns the same array, not a copy, when there is nothing to strip.
            if (idx == 0) return data;
            byte[] c = new byte[data.Length - idx];
            Buffer.BlockCopy(data, idx, c, 0, c.Length);
            return c;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }
    }

    // --- DPAPI helpers (current user scope) ---
    internal static class GalroLiaDpapi
    {
        /// <summary>
        /// Passed to every Protect and Unprotect call. Changing it makes all previously written
        /// .dpapi files unreadable.
        /// </summary>
        private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("GalroLia.Licensing.v1");

        public static byte[] Protect(byte[] plain)
        {
            if (plain == null) plain = new byte[0];
            // CurrentUser scope ties the ciphertext to the Windows account that wrote it, so
            // another user on the same machine cannot decrypt it.
            return ProtectedData.Protect(plain, OptionalEntropy, DataProtectionScope.CurrentUser);
        }

        public static byte[] Unprotect(byte[] protectedBytes)
        {
            // Null or empty input returns an empty array without calling DPAPI. Other Unprotect
            // failures, such as a wrong user or corrupted bytes, propagate as
            // CryptographicException.
            if (protectedBytes == null || protectedBytes.Length == 0) return new byte[0];
            return ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
        }

        public static void WriteProtectedBytes(string path, byte[] plain)
        {
            byte[] protectedBytes = Protect(plain ?? new byte[0]);
            string dir = Path.GetDirectoryName(path);
            // Creates the parent folder if needed. File.WriteAllBytes replaces any existing file.
            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, protectedBytes);
        }

        public static byte[] ReadProtectedBytes(string path)
        {
            // A missing file yields null, while an existing empty file yields an empty array.
            if (!File.Exists(path)) return null;
            return Unprotect(File.ReadAllBytes(path));
        }

        public static void WriteProtectedUtf8(string path, string text)
        {
            WriteProtectedBytes(path, Encoding.UTF8.GetBytes(text ?? String.Empty));
        }

        public static string ReadProtectedUtf8(string path)
        {
            byte[] data = ReadProtectedBytes(path);
            if (data == null) return null;
            return Encoding.UTF8.GetString(data);
        }
    }
}
