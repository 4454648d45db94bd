/*
 * Converts between bytes or UTF-8 text and unpadded URL-safe base64. On encode, '+' and '/' become
 * '-' and '_' and trailing '=' is dropped; decode reverses both steps.
 */
using System;

namespace RevitAIPlugin.Shared.Licensing
{
    internal static class GalroLiaBase64Url
    {
        public static string Encode(byte[] data)
        {
            if (data == null)
                return string.Empty;
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static byte[] Decode(string text)
        {
            // Null or empty text decodes to an empty array rather than throwing.
            if (string.IsNullOrEmpty(text))
                return new byte[0];
            string value = text.Trim().Replace('-', '+').Replace('_', '/');
            // Restores padding from the length mod 4. Example: a 6-character input gets "==" to
            // reach 8, and a 7-character one gets "=".
            switch (value.Length % 4)
            {
                case 2:
                    value += "==";
                    break;
                case 3:
                    value += "=";
                    break;
                case 1:
                    value += "===";
                    break;
            }

            return Convert.FromBase64String(value);
        }

        public static string EncodeUtf8(string value)
        {
            if (value == null)
                value = string.Empty;
            return Encode(System.Text.Encoding.UTF8.GetBytes(value));
        }
    }
}
