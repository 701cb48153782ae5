/*
 * Keeps settings as strings in a case-insensitive dictionary that is loaded from, and saved to, a
 * per-user key=value text file. Load builds a fresh instance from the file, then Get, GetInt,
 * GetBool and Set work only in memory until Save rewrites the whole file sorted by key. Any I/O
 * failure is swallowed, so a failed Load gives empty settings and a failed Save persists nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiriTor
{
    // Key=value store in %APPDATA%\JalteVel\settings.ini.
    internal class AppSettings
    {
        /// <summary>
        /// The settings file lives under the roaming AppData folder, in a JalteVel subfolder, so
        /// each Windows user gets their own copy.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteVel", "settings.ini");
        public static AppSettings Load()
        {
            var s = new AppSettings();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        int i = raw.IndexOf('=');
                        // Lines with no '=', or starting with '=', are skipped because i is -1 or
                        // 0. A later duplicate key overrides an earlier one, compared
                        // case-insensitively. Example: " Zoom = a=b " stores key "Zoom" with value
                        // "a=b".
                        if (i > 0) s._v[raw.Substring(0, i).Trim()] = raw.Substring(i + 1).Trim();
                    }
            }
            catch { }
            return s;
        }
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, _v.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
            }
            catch { }
        }
        public string Get(string key, string def = "") => _v.TryGetValue(key, out var v) ? v : def;
        /// <summary>
        /// A missing key reads as "", which fails to parse, so def is returned, as it is for text
        /// like "12a".
        /// </summary>
        public int GetInt(string key, int def) => int.TryParse(Get(key), out var v) ? v : def;
        public bool GetBool(string key, bool def) => bool.TryParse(Get(key), out var v) ? v : def;
        /// <summary>
        /// Booleans are stored as "True" or "False", which GetBool parses back.
        /// </summary>
        public void Set(string key, object value) => _v[key] = Convert.ToString(value);
        private readonly Dictionary<string, string> _v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
