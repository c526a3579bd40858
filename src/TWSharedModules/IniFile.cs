using System;
using System.IO;

namespace TWSharedModules
{
    /// <summary>
    /// Reads values from an ini file ("[Section]" lines, then "Key=Value" lines). Section and key
    /// names are matched without regard to case; lines starting with ';' or '#' are comments.
    /// </summary>
    public class IniFile
    {
        private string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Returns the value of the key in the section, or defaultValue when the file, the section
        /// or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(_path))
                return defaultValue;

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0 || !String.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (String.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(separator + 1).Trim();
            }
            return defaultValue;
        }
    }
}
