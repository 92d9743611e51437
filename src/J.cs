/*
 * Reads values out of JSON parsed by JavaScriptSerializer, which yields dictionaries for objects
 * and arrays for lists. Each getter takes any object and a key. It returns a default when the
 * object is not a dictionary, the key is missing or the value has the wrong shape, so callers can
 * chain lookups through absent levels without null checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace TaldeTec
{
    internal static class J
    {
        /// <summary>
        /// Lifts the default size and depth limits so large scan responses can parse.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 200
        };

        public static object Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Blank or malformed text returns null instead of throwing.
            try { return Ser.DeserializeObject(s); } catch { return null; }
        }

        public static string Write(object o)
        {
            return Ser.Serialize(o);
        }

        public static object Get(object o, string key)
        {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            if (d == null) return null;
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        public static bool Has(object o, string key)
        {
            return Get(o, key) != null;
        }

        public static IDictionary<string, object> D(object o, string key)
        {
            return Get(o, key) as IDictionary<string, object>;
        }

        public static string S(object o, string key, string def = "")
        {
            object v = Get(o, key);
            if (v == null) return def;
            // Objects and arrays give the default rather than a type name; numbers and booleans
            // become invariant-culture text, so true becomes "True".
            if (v is IDictionary<string, object> || (v is System.Collections.IEnumerable && !(v is string))) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int I(object o, string key, int def = 0)
        {
            object v = Get(o, key);
            // An empty string counts as missing. Numeric strings like "12" convert, and anything
            // unconvertible gives the default.
            if (v == null || (v is string && ((string)v).Length == 0)) return def;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static decimal M(object o, string key, decimal def = 0)
        {
            object v = Get(o, key);
            if (v == null) return def;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static bool B(object o, string key, bool def = false)
        {
            object v = Get(o, key);
            // Only a real JSON boolean counts; the string "true" or the number 1 gives the
            // default.
            return v is bool ? (bool)v : def;
        }

        public static DateTime? Date(object o, string key)
        {
            string s = S(o, key);
            if (s.Length == 0) return null;
            DateTime dt;
            // With RoundtripKind, a time carrying Z or an offset comes back in local time, while a
            // time with no zone is returned as written.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt) ? (DateTime?)(dt.Kind == DateTimeKind.Unspecified ? dt : dt.ToLocalTime()) : null;
        }

        public static List<object> A(object o, string key)
        {
            System.Collections.IEnumerable e = Get(o, key) as System.Collections.IEnumerable;
            List<object> list = new List<object>();
            // A missing key, a string or an object gives an empty list, never null.
            if (e == null || e is string || e is IDictionary<string, object>) return list;
            foreach (object x in e) list.Add(x);
            return list;
        }

        public static List<string> Strings(object o, string key)
        {
            // Null entries, object entries and blank strings are dropped, and numbers are kept as
            // their invariant text.
            return A(o, key)
                .Where(x => x != null && !(x is IDictionary<string, object>))
                .Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))
                .Where(s => s.Trim().Length > 0)
                .ToList();
        }
    }
}
