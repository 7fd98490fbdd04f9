/*
 * Wraps one shared JavaScriptSerializer that encodes values and decodes JSON objects into
 * dictionaries, plus helpers that read typed values out of such dictionaries. Each helper falls
 * back to null or a given default on a missing or mistyped key, except Array, which throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.TextRecovery
{
    internal static class Json
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Accepts JSON of up to 64 * 1024 * 1024 characters and up to 64 levels of nesting.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024 * 1024,
            RecursionLimit = 64
        };

        public static string Encode(object value)
        {
            // 共享的 JavaScriptSerializer 实例，串行化访问
            lock (Gate)
                return Ser.Serialize(value);
        }
        public static Dictionary<string, object> ToDict(string json)
        {
            lock (Gate)
                return Ser.Deserialize<Dictionary<string, object>>(json);
        }

        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            // A value that is not a string gives null rather than its text.
            return o != null && o.TryGetValue(key, out v) ? v as string : null;
        }
        public static object[] Array(Dictionary<string, object> o, string key)
        {
            object v;
            // Strings are rejected even though they are enumerable, so a text value never turns
            // into an array of characters.
            if (o == null || !o.TryGetValue(key, out v) || v == null || v is string || !(v is IEnumerable))
                throw new Exception("参数无效：" + key);
            var list = new List<object>();
            foreach (var x in (IEnumerable)v)
                list.Add(x);
            return list.ToArray();
        }
        public static Dictionary<string, object> Dict(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        public static bool Bool(Dictionary<string, object> o, string key, bool fallback)
        {
            object v;
            // Only a real boolean counts; a string such as "true" or a number gives the fallback.
            return o != null && o.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }
        public static double Num(Dictionary<string, object> o, string key, double fallback)
        {
            object v;
            // Strings and booleans give the fallback instead of being parsed or converted, so only
            // numeric values are read; a conversion that throws also gives the fallback.
            if (o == null || !o.TryGetValue(key, out v) || v == null || v is string || v is bool)
                return fallback;
            try
            {
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }
        public static string Base64(string text)
        {
            // The text is encoded as UTF-8 before the Base64 step.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
