/*
 * Turns JSON text into plain dictionaries, lists and scalars, and reads typed settings from them
 * with fallbacks, adding one warning per fix-up to a shared list. Player names are cleaned to fit
 * character and UTF-8 byte limits. Server keys are stored per host and port in a JSON file: each
 * Get reads the whole file, and each Remember reads it, changes one entry and rewrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PrisaVo.Shared
{
    // --------------------------------------------------------------------------
    // MiniJson: JSON text <-> plain values (Dictionary<string, object>, List<object>,
    // string, long, double, bool, null), through System.Text.Json.
    // --------------------------------------------------------------------------
    public static class MiniJson
    {
        public static Dictionary<string, object> ParseObject(string text)
        {
            // The document is disposed on return, so ToValue copies every value into new objects
            // first.
            using (var document = JsonDocument.Parse(text))
            {
                // Invalid JSON throws from Parse; valid JSON whose root is an array or scalar
                // throws FormatException instead.
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("the JSON text is not an object");
                return (Dictionary<string, object>)ToValue(document.RootElement);
            }
        }

        private static object ToValue(JsonElement e)
        {
            switch (e.ValueKind)
            {
                // A repeated property name keeps its last value, because the indexer overwrites.
                case JsonValueKind.Object: return e.EnumerateObject().Aggregate(new Dictionary<string, object>(), (d, p) => { d[p.Name] = ToValue(p.Value); return d; });
                case JsonValueKind.Array: return e.EnumerateArray().Select(ToValue).ToList();
                case JsonValueKind.String: return e.GetString();
                // Whole numbers within long range stay long, while 1.5 or 1e30 become double;
                // JsonSection.Int accepts only the long case.
                case JsonValueKind.Number: return e.TryGetInt64(out long l) ? l : (object)e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // JSON null and any other kind both come back as null.
                default: return null;
            }
        }

        public static string Serialize(object value, bool pretty) =>
            JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // --------------------------------------------------------------------------
    // JsonSection: typed reads with fallbacks; every fix-up leaves a warning.
    // --------------------------------------------------------------------------
    public sealed class JsonSection
    {
        private readonly Dictionary<string, object> _values;
        private readonly string _path;
        private readonly List<string> _warnings;

        public JsonSection(Dictionary<string, object> values, string path, List<string> warnings)
        {
            _values = values ?? new Dictionary<string, object>();
            // The trailing dot makes warnings read as "server.port"; an empty or null path leaves
            // keys bare.
            _path = string.IsNullOrEmpty(path) ? "" : path + ".";
            // The list is shared with the caller and collects warnings from every section built on
            // it.
            _warnings = warnings;
        }

        public bool Has(string key) => _values.ContainsKey(key);

        public string String(string key, string fallback, int maxLength)
        {
            // A missing key gives the fallback quietly; only a key that is present but bad adds a
            // warning.
            if (!_values.TryGetValue(key, out object value)) return fallback;
            if (!(value is string text))
            {
                _warnings.Add($"{_path}{key} should be text; using \"{fallback}\"");
                return fallback;
            }
            if (text.Length > maxLength)
            {
                _warnings.Add($"{_path}{key} is longer than {maxLength} characters; cut to that");
                text = text.Substring(0, maxLength);
            }
            return text;
        }

        public int Int(string key, int fallback, int min, int max)
        {
            if (!_values.TryGetValue(key, out object value)) return fallback;
            if (!(value is long number))
            {
                _warnings.Add($"{_path}{key} should be a whole number; using {fallback}");
                return fallback;
            }
            if (number < min || number > max)
            {
                // Clamping happens on the long, so the cast is always in int range: 70000 with max
                // 65535 gives 65535 and a warning.
                int clamped = (int)Math.Clamp(number, min, max);
                _warnings.Add($"{_path}{key} must be within {min} to {max}; using {clamped}");
                return clamped;
            }
            return (int)number;
        }
    }

    // --------------------------------------------------------------------------
    // NameRules: what a player name may hold.
    // --------------------------------------------------------------------------
    public static class NameRules
    {
        public static string Sanitize(string name)
        {
            if (name == null) return "";
            // Control characters are dropped and the name trimmed, then cut to the character
            // limit, then shortened one char at a time until its UTF-8 size fits the byte limit.
            string s = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (s.Length > ProtocolLimits.MaxUsernameChars) s = s.Substring(0, ProtocolLimits.MaxUsernameChars);
            while (Encoding.UTF8.GetByteCount(s) > ProtocolLimits.MaxUsernameBytes) s = s.Substring(0, s.Length - 1);
            // A cut never leaves half of a surrogate pair behind.
            if (s.Length > 0 && char.IsHighSurrogate(s[s.Length - 1])) s = s.Substring(0, s.Length - 1);
            // Trims again because a cut can leave trailing spaces.
            return s.Trim();
        }
    }

    // --------------------------------------------------------------------------
    // KnownServers: the server keys seen before, by host and port, in a JSON file.
    // --------------------------------------------------------------------------
    public sealed class KnownServers
    {
        private readonly string _path;

        public KnownServers(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The host is lowercased so "Host" and "host" on port 7777 share the entry "host:7777".
        /// </summary>
        private static string Key(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

        private Dictionary<string, object> Read()
        {
            // A missing, unreadable or malformed file reads as empty, so every server looks
            // unseen.
            try { return MiniJson.ParseObject(File.ReadAllText(_path)); }
            catch (Exception) { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// An entry that isn't a string gives null, the same as no entry.
        /// </summary>
        public string Get(string host, int port) => Read().TryGetValue(Key(host, port), out object hex) ? hex as string : null;

        public void Remember(string host, int port, string hex)
        {
            var all = Read();
            all[Key(host, port)] = hex;
            // Rewrites the whole file and keeps the other entries read just before.
            File.WriteAllText(_path, MiniJson.Serialize(all, pretty: true));
        }
    }
}
