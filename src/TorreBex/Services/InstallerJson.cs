/*
 * Parses JSON text with JavaScriptSerializer into nested dictionaries and reads fields from them
 * leniently. Key lookup is a linear, case-insensitive scan. Every getter returns null or false for
 * a null dictionary or a missing key instead of throwing, so callers can pass GetObject's result
 * straight into GetString. TryGetUtcDate accepts either a DateTime value or text and normalizes it
 * to UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TorreBex.Services
{
    internal static class InstallerJson
    {
        public static bool TryParseObject(string json, out IDictionary<string, object> value)
        {
            value = null;
            try
            {
                // The cast gives null when the top-level JSON is an array or a scalar, so only
                // JSON objects succeed.
                value = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                return value != null;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        public static object GetValue(IDictionary<string, object> source, string name)
        {
            if (source == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // If keys differ only by case, the first one enumerated wins.
            foreach (var pair in source)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        public static string GetString(IDictionary<string, object> source, string name)
        {
            object value = GetValue(source, name);
            // Nested objects and arrays give null rather than a type name. Scalars are formatted
            // with the invariant culture, so 1.5 becomes "1.5" and true becomes "True".
            if (value == null || value is IDictionary<string, object> || value is object[])
            {
                return null;
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static IDictionary<string, object> GetObject(IDictionary<string, object> source, string name)
        {
            object value = GetValue(source, name);
            return value as IDictionary<string, object>;
        }

        public static bool TryGetUtcDate(IDictionary<string, object> source, string name, out DateTime value)
        {
            value = DateTime.MinValue;
            object raw = GetValue(source, name);
            if (raw is DateTime)
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time.
                value = ((DateTime)raw).ToUniversalTime();
                return true;
            }

            DateTimeOffset parsed;
            // A missing key becomes an empty string here, which fails to parse, so the method
            // returns false.
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // Text without an offset is taken as UTC, and text with an offset is shifted to UTC;
            // for example, 12:00 at +02:00 becomes 10:00 UTC.
            if (DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsed))
            {
                value = parsed.UtcDateTime;
                return true;
            }

            return false;
        }
    }
}
