// Stand-in for the Rhino host's RhinoCommon API (not served as a package): the archivable dictionary a
// plug-in stores its document data in. Kept in memory; it turns to and from JSON when written to or
// read from an archive (Rhino.FileIO).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public int Count => _items.Count;

        /// <summary>
        /// Only string, int, float and nested dictionary values can be stored here; RhinoCommon's
        /// ArchivableDictionary also takes bool, double, Guid and many other types.
        /// </summary>
        public bool Set(string key, string val) => SetValue(key, val);
        public bool Set(string key, int val) => SetValue(key, val);
        public bool Set(string key, float val) => SetValue(key, val);
        public bool Set(string key, ArchivableDictionary val) => SetValue(key, val);

        bool SetValue(string key, object value)
        {
            if (key == null) return false;
            int i = _items.FindIndex(kv => kv.Key == key);
            var item = new KeyValuePair<string, object>(key, value);
            if (i >= 0) _items[i] = item; else _items.Add(item);
            return true;
        }

        bool TryGet<T>(string key, out T value)
        {
            int i = _items.FindIndex(kv => kv.Key == key);
            if (i >= 0 && _items[i].Value is T t) { value = t; return true; }
            value = default;
            return false;
        }

        public bool TryGetFloat(string key, out float value) => TryGet(key, out value);
        public bool TryGetDictionary(string key, out ArchivableDictionary value) => TryGet(key, out value);
        public string GetString(string key, string defaultValue) => TryGet(key, out string v) ? v : defaultValue;
        public int Getint(string key, int defaultValue) => TryGet(key, out int v) ? v : defaultValue;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Each entry as [key, type, value]; nested dictionaries nest.</summary>
        internal JArray ToJson()
        {
            var array = new JArray();
            foreach (var kv in _items)
            {
                switch (kv.Value)
                {
                    case null: array.Add(new JArray(kv.Key, "string", JValue.CreateNull())); break;
                    case string s: array.Add(new JArray(kv.Key, "string", s)); break;
                    case int n: array.Add(new JArray(kv.Key, "int", n)); break;
                    case float f: array.Add(new JArray(kv.Key, "float", f)); break;
                    case ArchivableDictionary d: array.Add(new JArray(kv.Key, "dictionary", d.ToJson())); break;
                }
            }
            return array;
        }

        internal static ArchivableDictionary FromJson(JArray array)
        {
            var dict = new ArchivableDictionary();
            foreach (JArray entry in array)
            {
                string key = (string)entry[0];
                var value = entry[2];
                switch ((string)entry[1])
                {
                    case "string": dict.SetValue(key, value.Type == JTokenType.Null ? null : (string)value); break;
                    case "int": dict.SetValue(key, (int)value); break;
                    case "float": dict.SetValue(key, (float)value); break;
                    case "dictionary": dict.SetValue(key, FromJson((JArray)value)); break;
                    default: throw new FormatException("Unknown archived value type: " + (string)entry[1]);
                }
            }
            return dict;
        }
    }
}
