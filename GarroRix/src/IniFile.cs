using System;
using System.Collections.Generic;
using System.IO;

namespace GarroRix
{
    /// <summary>
    /// Reads and writes Key=Value lines under [Section] headers of a settings file. Section and
    /// key names match without regard to case, and every other line is kept as it is.
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Gives the trimmed value, or an empty string when the file, section or key is missing.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            if (!File.Exists(path))
                return string.Empty;

            string[] lines = File.ReadAllLines(path);
            int sectionEnd;
            int keyLine = FindKey(lines, Section, Key, out sectionEnd);
            if (keyLine < 0)
                return string.Empty;

            return lines[keyLine].Substring(lines[keyLine].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value in its section, or adds the key at the end of the section,
        /// adding the section (and the file) when missing.
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int sectionEnd;
            int keyLine = FindKey(lines, Section, Key, out sectionEnd);
            string line = Key + "=" + Value;

            if (keyLine >= 0)
            {
                lines[keyLine] = line;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, line);
            }
            else
            {
                lines.Add("[" + Section + "]");
                lines.Add(line);
            }

            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Returns the index of the key's line, or -1. sectionEnd is the index just after the
        /// section's last non-blank line, or -1 when there is no such section.
        /// </summary>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = string.Equals(line.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                }
                else if (inSection && line.Length > 0)
                {
                    sectionEnd = i + 1;
                    int equals = line.IndexOf('=');
                    if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return -1;
        }
    }
}
