using System;
using System.Collections.Generic;
using System.IO;

namespace TalviVel
{
    /// <summary>
    /// Collects values for an INI file and writes them with UpdateFile. The file's other lines,
    /// sections and keys are kept as they were; a new key goes at the end of its section and a
    /// new section at the end of the file. Nothing touches the disk before UpdateFile.
    /// </summary>
    public class SetInifile
    {
        string m_Path;
        List<string> m_Lines;

        public SetInifile(string path)
        {
            m_Path = path;
            m_Lines = new List<string>(IniText.ReadLines(path));
        }

        public void SetStrValue(string section, string key, string value)
        {
            string current = null, name, old;
            int sectionEnd = -1;
            for (int i = 0; i < m_Lines.Count; i++)
            {
                if (IniText.TryParseSection(m_Lines[i], out name))
                {
                    current = name;
                    if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                        sectionEnd = i;
                    continue;
                }
                if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (IniText.TryParseKey(m_Lines[i], out name, out old) && string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                {
                    m_Lines[i] = key + "=" + value;
                    return;
                }
                if (m_Lines[i].Trim().Length > 0)
                    sectionEnd = i;
            }
            if (sectionEnd < 0)
            {
                m_Lines.Add("[" + section + "]");
                sectionEnd = m_Lines.Count - 1;
            }
            m_Lines.Insert(sectionEnd + 1, key + "=" + value);
        }

        /// <summary>
        /// Creates the file when it is missing.
        /// </summary>
        public void UpdateFile()
        {
            File.WriteAllLines(m_Path, m_Lines.ToArray());
        }
    }
}
