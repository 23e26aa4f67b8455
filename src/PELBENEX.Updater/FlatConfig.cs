/*
 * Parses a text file of key=value lines into a case-insensitive lookup. Load requires the file to
 * exist and then parses it, and Reload re-reads it on demand. Missing keys read as null, except
 * ConnectionString, which throws when its key is absent or blank.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PELBENEX.Updater
{
    internal sealed class FlatConfig
    {
        private readonly string _path;
        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private FlatConfig(string path) { _path = path; }

        public string ConnectionString { get { var v = this["pelbenexCS"]; if (string.IsNullOrWhiteSpace(v)) throw new Exception("Key 'pelbenexCS' is missing in " + _path + "."); return v; } }

        public string this[string key] { get { string v; return _values.TryGetValue(key, out v) ? v : null; } }

        public static FlatConfig Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Config not found: " + path + ". PELBENEX is already in production, so this file should exist - do not create it from a sample.", path);

            var c = new FlatConfig(path);
            c.Reload();
            return c;
        }

        public void Reload()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var eq = line.IndexOf('=');
                // Lines without '=' are skipped, as are lines whose key would be empty because '='
                // comes first.
                if (eq <= 0) continue;
                // Only the first '=' splits, so "host = a=b" yields key "host" and value "a=b". A
                // repeated key keeps its last value.
                d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // Replacing the whole map drops keys that were removed from the file.
            _values = d;
        }
    }
}
