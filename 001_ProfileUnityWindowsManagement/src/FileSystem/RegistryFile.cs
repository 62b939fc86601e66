/*
 * Parses the text of a registry export into RegistryKey objects in file order. Parse decodes the
 * bytes, and JoinContinuedLines rejoins wrapped lines. Each line is then either a [key] header
 * that starts a new current key or a name=data line that AddValue files into that key by data
 * type. Lines before the first header, such as the version line, and lines of neither form are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;

namespace ProfileUnity.WindowsManagement.FileSystem
{
    /// <summary>
    /// The keys of a registry export (.reg, "Windows Registry Editor Version 5.00" or "REGEDIT4").
    /// Values are kept as text: DWORD and QWORD in decimal, strings unescaped, REG_EXPAND_SZ
    /// decoded, REG_MULTI_SZ decoded with one string per line, binary as the exported hex bytes.
    /// The default value is named "@".
    /// </summary>
    public class RegistryFile : IRegistryFile
    {
        private static readonly Regex _valueRegex = new Regex(@"^(?<name>@|""(?:[^""\\]|\\.)*"")\s*=\s*(?<data>.*)$");

        public string File { get; set; }

        public IList<IRegistryKey> RegistryKeys { get; set; } = new List<IRegistryKey>();

        public static RegistryFile Parse(byte[] bytes)
        {
            string text;
            // Version 5 exports are UTF-16 with a byte order mark; REGEDIT4 exports are ANSI.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.Latin1, true))
            {
                text = reader.ReadToEnd();
            }

            var registryFile = new RegistryFile();
            RegistryKey current = null;
            foreach (var line in JoinContinuedLines(text))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The brackets are stripped. A leading dash, as in
                    // [-HKEY_CURRENT_USER\Software\X], marks the whole key for removal and is cut
                    // from the stored path. A repeated path becomes a second RegistryKey rather
                    // than merging with the first.
                    var path = line.Substring(1, line.Length - 2);
                    var remove = path.StartsWith("-");
                    current = new RegistryKey { RegistryKeyPath = remove ? path.Substring(1) : path, Remove = remove };
                    registryFile.RegistryKeys.Add(current);
                    continue;
                }

                var match = _valueRegex.Match(line);
                if (current == null || !match.Success)
                    continue;

                var name = match.Groups["name"].Value;
                // Quoted names lose their outer quotes and their backslash escapes, so "a\\b" is
                // stored as a\b.
                name = name == "@" ? name : Unescape(name.Substring(1, name.Length - 2));
                AddValue(current, name, match.Groups["data"].Value.Trim());
            }

            return registryFile;
        }

        private static void AddValue(RegistryKey key, string name, string data)
        {
            // "-" lists the name for removal, and dword:0000000a is stored as "10". A repeated
            // name overwrites the earlier entry of the same type. Data in any other form, such as
            // hex(0):, is ignored.
            if (data == "-")
                key.RemoveValues.Add(name);
            else if (data.StartsWith("\""))
                key.Strings[name] = Unescape(data.Substring(1, data.Length - 2));
            else if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                key.Dwords[name] = uint.Parse(data.Substring(6), NumberStyles.HexNumber).ToString();
            else if (data.StartsWith("hex(b):", StringComparison.OrdinalIgnoreCase))
                key.Qwords[name] = BitConverter.ToUInt64(HexBytes(data.Substring(7)).Concat(new byte[8]).Take(8).ToArray(), 0).ToString();
            else if (data.StartsWith("hex(2):", StringComparison.OrdinalIgnoreCase))
                key.ExpandableStrings[name] = Encoding.Unicode.GetString(HexBytes(data.Substring(7))).TrimEnd('\0');
            else if (data.StartsWith("hex(7):", StringComparison.OrdinalIgnoreCase))
                key.MultiStrings[name] = string.Join("\n", Encoding.Unicode.GetString(HexBytes(data.Substring(7))).Split('\0').Where(s => s.Length > 0));
            else if (data.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
                key.Binaries[name] = data.Substring(4).Replace(" ", "").ToLower();
        }

        /// <summary>
        /// Long hex values are wrapped with a trailing backslash and continue on the next line.
        /// </summary>
        private static IEnumerable<string> JoinContinuedLines(string text)
        {
            var line = new StringBuilder();
            foreach (var raw in text.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                var part = raw.Trim();
                // A trailing backslash means the next line continues this one. The backslash is
                // dropped and the parts are joined with nothing between them. A line ending in a
                // quote followed by a backslash counts as complete, and blank lines yield nothing.
                if (part.EndsWith("\\") && !part.EndsWith("\"\\"))
                {
                    line.Append(part, 0, part.Length - 1);
                    continue;
                }
                line.Append(part);
                if (line.Length > 0)
                    yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0)
                yield return line.ToString();
        }

        private static byte[] HexBytes(string hex)
        {
            // Empty pieces, such as the one after a trailing comma, are skipped. A piece that is
            // not hex makes byte.Parse throw FormatException out of Parse.
            return hex.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
        }

        private static string Unescape(string value)
        {
            // Each backslash is dropped and the character after it kept, so \\ becomes \ and \"
            // becomes ".
            return Regex.Replace(value, @"\\(.)", "$1");
        }
    }

    /// <summary>
    /// One key section of the export. Each dictionary maps value names to text in the form AddValue
    /// writes.
    /// </summary>
    public class RegistryKey : IRegistryKey
    {
        public string RegistryKeyPath { get; set; }
        public bool Remove { get; set; }
        public IList<string> RemoveValues { get; set; } = new List<string>();
        public IDictionary<string, string> Dwords { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> Qwords { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> ExpandableStrings { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> MultiStrings { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> Binaries { get; set; } = new Dictionary<string, string>();
    }
}
