// Replacement for the Integrator's UC.Common library, which ships with the Integrator and cannot be had here:
// only the members that TspDriver calls.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UC.Common.Extensions {
    public static class Extensions {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static string Left(this string value, int length) => value.Length <= length ? value : value.Substring(0, length);

        public static string SerializeToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue fallback) =>
            dictionary.TryGetValue(key, out var value) ? value : fallback;
    }
}
