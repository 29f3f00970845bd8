/*
 * Builds a redacted deep copy of a JSON tree for diagnostics. Object members whose normalized key
 * is on a fixed name list are replaced by the string "****", and every string value has the
 * user-info part of a URL masked. Arrays and objects are rebuilt node by node through JsonValue's
 * factory methods rather than edited in place.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core
{
    /// <summary>Redacts obvious credentials and device identifiers from diagnostic JSON.</summary>
    public static class JsonRedactor
    {
        /// <summary>
        /// Names are compared after lowercasing and turning '-' into '_', so entries are lowercase
        /// with underscores; matching is exact, not substring, so "apiToken" is not on the list.
        /// </summary>
        private static readonly string[] SensitiveNames = new string[]
        {
            "token", "password", "passwd", "passphrase", "secret", "authorization", "cookie",
            "serialnumber", "serial_number", "imei", "mac", "private_key", "privatekey", "auth_token", "client_secret"
        };

        public static JsonValue Redact(JsonValue value)
        {
            // A null reference comes back as a JSON null node, so callers always receive a value
            // they can serialize.
            if (value == null || value.Kind == JsonKind.Null) return JsonValue.Null();
            if (value.Kind == JsonKind.Boolean) return JsonValue.From(value.BooleanValue);
            if (value.Kind == JsonKind.Number) return JsonValue.From(value.NumberValue);
            if (value.Kind == JsonKind.String) return JsonValue.From(RedactUriUserInfo(value.StringValue));
            if (value.Kind == JsonKind.Array)
            {
                JsonValue result = JsonValue.Array();
                for (int i = 0; i < value.ArrayValue.Count; i++) result.Add(Redact(value.ArrayValue[i]));
                return result;
            }
            JsonValue output = JsonValue.Object();
            foreach (KeyValuePair<string, JsonValue> pair in value.ObjectValue)
            {
                // The key test runs before recursion, so a sensitive key hides its whole subtree,
                // e.g. "password": {"a":1} becomes "password": "****".
                output.Set(pair.Key, IsSensitive(pair.Key) ? JsonValue.From("****") : Redact(pair.Value));
            }
            return output;
        }

        private static bool IsSensitive(string name)
        {
            // Example: "Serial-Number" normalizes to "serial_number" and matches, while
            // "X-Auth-Token" becomes "x_auth_token" and does not.
            string normalized = (name ?? string.Empty).Replace("-", "_").ToLowerInvariant();
            for (int i = 0; i < SensitiveNames.Length; i++) if (normalized.Equals(SensitiveNames[i])) return true;
            return false;
        }

        private static string RedactUriUserInfo(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            int scheme = value.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0) return value;
            int start = scheme + 3;
            int at = value.IndexOf('@', start);
            int authorityEnd = value.IndexOfAny(new[] { '/', '?', '#' }, start);
            if (at < 0 || (authorityEnd >= 0 && at > authorityEnd)) return value;
            return value.Substring(0, start) + "****@" + value.Substring(at + 1);
        }
    }
}
