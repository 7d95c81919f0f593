/*
 * Wraps one shared JavaScriptSerializer to read and write JSON as loosely typed dictionaries and
 * lists. Its lookups fall back to a given default instead of throwing. It also writes JSON files
 * so a reader sees either the whole old file or the whole new one. VaultService uses these helpers
 * for its vault documents and entries, and the tests use them to read bridge replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BelmeFen
{
    internal static class VaultJson
    {
        /// <summary>
        /// Accepts text up to int.MaxValue characters and nesting up to 64 levels; every call
        /// shares this one instance.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        /// <summary>
        /// Invalid JSON throws ArgumentException; valid JSON that is not an object throws
        /// FormatException.
        /// </summary>
        internal static Dictionary<string, object> ParseObject(string json)
        {
            var value = Serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (value == null) throw new FormatException("JSON 不是对象。");
            return value;
        }

        internal static string Serialize(object value) { return Serializer.Serialize(value); }

        internal static string String(Dictionary<string, object> item, string name, string fallback)
        {
            object value;
            // Any present non-null value becomes text, so the number 5 gives "5" and true gives
            // "True".
            return item != null && item.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
        }

        internal static bool Boolean(Dictionary<string, object> item, string name, bool fallback)
        {
            object value;
            // Only a real JSON boolean counts; the string "true" or the number 1 yields the
            // fallback.
            return item != null && item.TryGetValue(name, out value) && value is bool ? (bool)value : fallback;
        }

        internal static int Int32(Dictionary<string, object> item, string name, int fallback)
        {
            object value;
            if (item == null || !item.TryGetValue(name, out value) || value == null) return fallback;
            // Numbers and numeric strings convert; "abc", an object, or 3000000000 return the
            // fallback instead of throwing.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return fallback; }
        }

        /// <summary>
        /// Gives null for anything that is not a sequence of objects, null included.
        /// </summary>
        internal static List<object> Array(object value) { return (value as IEnumerable<object>)?.ToList(); }

        internal static Dictionary<string, object> Object(object value) { return value as Dictionary<string, object>; }
    }

    internal static class VaultFile
    {
        /// <summary>
        /// The JSON goes to a temporary file beside the target first, so a failed write never
        /// leaves a half-written target.
        /// </summary>
        internal static void WriteJsonAtomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The random suffix keeps two writers from sharing a temporary file, and it sits
            // beside the target so Replace or Move stays on one volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, VaultJson.Serialize(value), new UTF8Encoding(false));
            // File.Replace needs an existing target, so a first write moves the temporary file
            // into place instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
