using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GTAAdvanceLauncher
{
    /// <summary>
    /// Reads and writes the same KEY=VALUE format as the game's ini files, so the
    /// game and the launcher always agree on what every setting is worth.
    /// </summary>
    sealed class IniFile
    {
        private readonly string _path;
        private readonly List<string> _lines = new List<string>();
        private bool _unreadable;

        public IniFile(string name)
        {
            _path = Path.Combine(GameFiles.Dir, name);
            // A missing file starts empty, and Save then writes only the keys that were set. An
            // unreadable one starts empty too, but Save then leaves it as it is.
            try { if (File.Exists(_path)) _lines.AddRange(File.ReadAllLines(_path)); }
            catch { _unreadable = true; }
        }

        /// <summary>
        /// Returns the first line whose text before its first '=' trims to the key, compared
        /// case-sensitively. Lines with no '=' or a leading '=' never match and are kept as they
        /// are.
        /// </summary>
        private int Find(string key)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                int eq = _lines[i].IndexOf('=');
                if (eq > 0 && _lines[i].Substring(0, eq).Trim() == key) return i;
            }
            return -1;
        }

        public string Get(string key, string fallback)
        {
            int i = Find(key);
            if (i < 0) return fallback;
            // The value is everything after the first '=', so it may itself contain '='. An empty
            // value gives the fallback.
            string v = _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
            return v.Length > 0 ? v : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int v;
            // A missing, empty or non-numeric value gives the fallback; " 2 " parses as 2.
            return int.TryParse(Get(key, ""), out v) ? v : fallback;
        }

        /// <summary>
        /// Only the first line with this key is rewritten, in compact KEY=VALUE form. A new key
        /// goes at the end.
        /// </summary>
        public void Set(string key, string value)
        {
            int i = Find(key);
            if (i < 0) _lines.Add(key + "=" + value);
            else _lines[i] = key + "=" + value;
        }

        public void Save()
        {
            // Writes UTF-8 without a BOM. A failed write is ignored and the settings are lost. A
            // file that could not be read is not written, so its other settings are kept.
            if (_unreadable) return;
            try { File.WriteAllLines(_path, _lines, new UTF8Encoding(false)); }
            catch { }
        }
    }
}
