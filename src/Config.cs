/*
 * Reads single settings from the file SSLGateNet.ini in the program's base directory, and reads
 * the whole file again on every call. Each line is trimmed first. Blank lines and lines starting
 * with ';' are skipped, and a bracketed line sets the current section. The first key=value line
 * whose section and key both match, ignoring case, gives its trimmed value. A missing file, a
 * missing key or an empty value all give null.
 */
using System;
using System.IO;

namespace SSLGateNet
{
    public static class Config
    {
        private static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSLGateNet.ini");

        public static string GetSetting(string section, string key)
        {
            if (!File.Exists(FileName))
            {
                return null;
            }
            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(FileName))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The text inside the brackets is trimmed too, so '[ Main ]' sets the section
                    // to 'Main', and because the match ignores case it also matches a request for
                    // 'MAIN'.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int idx = line.IndexOf('=');
                // idx > 0 skips lines with no '=' and lines that start with '='. The value is
                // everything after the first '=', so 'url = a=b' gives 'a=b'. Before any header
                // currentSection is null, and that matches only a null section argument.
                if (idx > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(line.Substring(0, idx).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    string value = line.Substring(idx + 1).Trim();
                    return value.Length == 0 ? null : value;
                }
            }
            return null;
        }
    }
}
