/*
 * Serializes a JSON token as single-line text with no converters. Both a null reference and a JSON
 * null token become the literal text null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitAIPlugin.Shared.Licensing
{
    internal static class GalroLiaJsonCompat
    {
        private static readonly JsonConverter[] NoConverters = new JsonConverter[0];

        public static string ToCompactJson(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "null";

            return token.ToString(Formatting.None, NoConverters);
        }
    }
}
