using System;
using System.Collections.Generic;
using System.IO;

namespace TalviVel
{
    /// <summary>
    /// Reads an INI file once, when it is made, so the file is never held open (some callers
    /// never call Dispose). Section and key names match without regard to case, as Windows does.
    /// A missing file, section or key gives the caller's default.
    /// </summary>
    public class GetIniFile : IDisposable
    {
        Dictionary<string, Dictionary<string, string>> m_Sections;

        public GetIniFile(string path)
        {
            m_Sections = IniText.Parse(path);
        }

        public string GetStrValue(string section, string key, string def)
        {
            Dictionary<string, string> keys;
            string value;
            if (m_Sections != null && m_Sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
                return value;
            return def;
        }

        /// <summary>
        /// A value that is not a whole number gives the default.
        /// </summary>
        public int GetIntValue(string section, string key, int def)
        {
            int value;
            if (int.TryParse(GetStrValue(section, key, null), out value))
                return value;
            return def;
        }

        public void Dispose()
        {
            m_Sections = null;
        }
    }

    /// <summary>
    /// The INI text rules both helpers share: "[Section]" lines, "key=value" lines, ';' and '#'
    /// comment lines; the first of two equal keys wins, as GetPrivateProfileString reads it.
    /// </summary>
    static class IniText
    {
        public static bool TryParseSection(string line, out string section)
        {
            string t = line.Trim();
            section = null;
            if (t.Length < 2 || t[0] != '[' || t[t.Length - 1] != ']')
                return false;
            section = t.Substring(1, t.Length - 2).Trim();
            return true;
        }

        public static bool TryParseKey(string line, out string key, out string value)
        {
            string t = line.Trim();
            int eq = t.IndexOf('=');
            key = value = null;
            if (eq <= 0 || t[0] == ';' || t[0] == '#')
                return false;
            key = t.Substring(0, eq).Trim();
            value = t.Substring(eq + 1).Trim();
            return true;
        }

        public static string[] ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public static Dictionary<string, Dictionary<string, string>> Parse(string path)
        {
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (string line in ReadLines(path))
            {
                string section, key, value;
                if (TryParseSection(line, out section))
                {
                    if (!sections.TryGetValue(section, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(section, current);
                    }
                }
                else if (current != null && TryParseKey(line, out key, out value) && !current.ContainsKey(key))
                {
                    current.Add(key, value);
                }
            }
            return sections;
        }
    }
}
