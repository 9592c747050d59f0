/*
 * Keeps the process settings in a thread-safe, case-insensitive dictionary. Load parses a file and
 * stores each line through Set, and Get reads the values back, giving null for keys that are
 * absent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Common.Helper
{
    // Process-wide settings: plain "key=value" lines ('#' starts a comment); keys are case-insensitive.
    public static class AppSettings
    {
        private static readonly ConcurrentDictionary<string, string> _values =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string Get(string key)
        {
            // A null key returns null instead of reaching the dictionary, which rejects null keys.
            return key != null && _values.TryGetValue(key, out var value) ? value : null;
        }

        // A null value removes the key.
        public static void Set(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Empty setting key", nameof(key));
            // Keys are trimmed on write but Get does not trim, so a lookup of 'A ' finds nothing
            // stored as 'A'.
            if (value == null) _values.TryRemove(key.Trim(), out _);
            else _values[key.Trim()] = value;
        }

        // Adds the file's settings, replacing keys already present.
        public static void Load(string path)
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var eq = line.IndexOf('=');
                // eq <= 0 rejects lines with no '=' and lines that start with '=' (empty key). A
                // line 'a=' sets a to an empty string rather than removing it.
                if (eq <= 0) throw new FormatException($"Invalid setting line in {path}: '{raw}'");
                // Only the first '=' splits the line, so 'q=x=y' stores 'x=y' under q.
                Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }
    }
}
