/*
 * Reads named values from a loosely typed parameter object, which may be a JObject, one of several
 * dictionary types, or any object with public properties. GetStringValue does the lookup, and each
 * typed getter reads through it, parsing the string and falling back to the default when parsing
 * fails. HasParameter repeats the same type checks to test presence, and
 * ValidateRequiredParameters uses both to list keys that are absent or empty.
 */
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Utils
{
    public static class ParameterHelper
    {
        public static string GetStringValue(dynamic parameters, string key, string defaultValue = "", ILogger? logger = null)
        {
            try
            {
                if (parameters == null) return defaultValue;
                // The JObject indexer matches the key exactly, and a missing token gives null,
                // which becomes the default.
                if (parameters is JObject jo)
                    return jo[key]?.ToString() ?? defaultValue;
                // The concrete Dictionary is checked before the general IDictionary, so it is
                // looked up with its own comparer rather than by the case-insensitive scan below.
                if (parameters is Dictionary<string, object> dict)
                    return dict.TryGetValue(key, out var value)
                        ? (value?.ToString() ?? defaultValue)
                        : defaultValue;
                if (parameters is IDictionary<string, object> docDict)
                {
                    // A linear scan that ignores case; if several keys differ only in case, the
                    // first one in enumeration order wins.
                    var match = docDict.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
                    // When nothing matches, FirstOrDefault returns a default pair whose Key is
                    // null, and that is how a miss is detected here.
                    return match.Key != null ? (match.Value?.ToString() ?? defaultValue) : defaultValue;
                }
                if (parameters is System.Collections.IDictionary dict2)
                    return dict2.Contains(key) ? (dict2[key]?.ToString() ?? defaultValue) : defaultValue;
                // The last fallback reads a public instance property by name, ignoring case.
                var prop = parameters.GetType().GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    var value = prop.GetValue(parameters);
                    return value?.ToString() ?? defaultValue;
                }
                return defaultValue;
            }
            catch (Exception ex)
            {
                // Any failure during lookup is logged and swallowed, so callers always get a
                // string back.
                logger?.LogWarning(ex, "获取参数 {Key} 时发生错误，使用默认值: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }
        }

        public static int GetIntValue(dynamic parameters, string key, int defaultValue = 0, ILogger? logger = null)
        {
            // The default is passed in as text so that a missing key parses back to itself: with a
            // default of 5, "5" gives 5, and a value of "abc" also falls back to 5.
            var val = GetStringValue(parameters, key, defaultValue.ToString(), logger);
            return int.TryParse(val, out int result) ? result : defaultValue;
        }

        public static bool GetBoolValue(dynamic parameters, string key, bool defaultValue = false, ILogger? logger = null)
        {
            var val = GetStringValue(parameters, key, defaultValue.ToString(), logger);
            // Only "true" or "false" in any letter case parse, so a value of "1" returns the
            // default.
            return bool.TryParse(val, out bool result) ? result : defaultValue;
        }

        public static double GetDoubleValue(dynamic parameters, string key, double defaultValue = 0, ILogger? logger = null)
        {
            var val = GetStringValue(parameters, key, defaultValue.ToString(), logger);
            return double.TryParse(val, out double result) ? result : defaultValue;
        }

        public static long GetLongValue(dynamic parameters, string key, long defaultValue = 0, ILogger? logger = null)
        {
            var val = GetStringValue(parameters, key, defaultValue.ToString(), logger);
            return long.TryParse(val, out long result) ? result : defaultValue;
        }

        public static bool HasParameter(dynamic parameters, string key)
        {
            try
            {
                if (parameters == null) return false;
                if (parameters is JObject jo)
                    return jo.ContainsKey(key);
                if (parameters is Dictionary<string, object> dict)
                    return dict.ContainsKey(key);
                if (parameters is IDictionary<string, object> docDict)
                    return docDict.Keys.Any(dictKey => string.Equals(dictKey, key, StringComparison.OrdinalIgnoreCase));
                if (parameters is System.Collections.IDictionary dict2)
                    return dict2.Contains(key);
                // A property counts as present even if its value is null.
                var prop = parameters.GetType().GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                return prop != null;
            }
            catch
            {
                return false;
            }
        }

        public static List<string> ValidateRequiredParameters(dynamic parameters, params string[] requiredKeys)
        {
            var missingKeys = new List<string>();

            foreach (var key in requiredKeys)
            {
                // A key that is present but whose value is null or an empty string is still
                // reported as missing.
                if (!HasParameter(parameters, key) || string.IsNullOrEmpty(GetStringValue(parameters, key)))
                {
                    missingKeys.Add(key);
                }
            }

            return missingKeys;
        }
    }
}
