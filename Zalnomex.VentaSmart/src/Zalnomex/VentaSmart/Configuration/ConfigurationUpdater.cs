/*
 * Merges a nested section-to-key-to-value dictionary into config.ini beside the executable and
 * rewrites the whole file. The existing file is parsed into case-insensitive maps, and the updates
 * are applied section by section. The result is written back as [section] headers followed by
 * key=value lines, with a blank line after each section. Comment lines and entries that sit before
 * any section header are lost on rewrite, because ParseIni skips them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalnomex.VentaSmart.Configuration;

public static class ConfigurationUpdater
{
    public static void UpdateIniFromSettings(Dictionary<string, Dictionary<string, object>> settings)
    {
        string iniPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
        var iniData = ParseIni(File.ReadAllLines(iniPath));
        foreach (var (section, entries) in settings)
        {
            // The Application section is replaced wholesale: only Publisher and Name carry over
            // from the file, and the file must already have an [Application] section or the
            // indexer throws KeyNotFoundException.
            if (section.Equals("Application", StringComparison.OrdinalIgnoreCase))
            {
                string publisher = iniData[section].TryGetValue("Publisher", out string? v) ? v ?? "" : string.Empty;
                string name = iniData[section].TryGetValue("Name", out string? n) ? n ?? "" : string.Empty;
                // Values in this section go through FormatIniValue, while other sections use plain
                // ToString, so true becomes "true" here but "True" elsewhere.
                iniData[section] = entries.ToDictionary(k => k.Key, k => FormatIniValue(k.Value));
                iniData[section]["Publisher"] = publisher;
                iniData[section]["Name"] = name;
            }
            else
            {
                if (!iniData.ContainsKey(section))
                {
                    iniData[section] = new();
                }

                foreach (var (key, value) in entries)
                {
                    // Existing keys in other sections are kept and only the given keys are
                    // overwritten; a null value is written as an empty string.
                    iniData[section][key] = value?.ToString() ?? string.Empty;
                }
            }
        }
        var lines = new List<string>();
        foreach (var (section, entries) in iniData)
        {
            lines.Add($"[{section}]");
            foreach (var (key, value) in entries)
            {
                lines.Add($"{key}={value}");
            }
            lines.Add("");
        }
        File.WriteAllLines(iniPath, lines);
    }
    /// <summary>
    /// Examples: true gives true, 42 gives 42, "abc" gives "abc" wrapped in double quotes, and null
    /// gives an empty value.
    /// </summary>
    private static string FormatIniValue(object value) => value switch
    {
        null => "",
        bool b => b.ToString().ToLower(),
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => value.ToString(),
        string s => $"\"{s}\"",
        _ => $"\"{value}\""
    };
    /// <summary>
    /// Lines are split at the first '=', so "a=b=c" gives key "a" and value "b=c". A repeated
    /// section header starts that section over, dropping the keys read before it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIni(string[] lines)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string? currentSection = null;

        foreach (var rawLine in lines)
        {
            string line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
            {
                continue;
            }

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                currentSection = line[1..^1].Trim();
                result[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            if (currentSection != null && line.Contains("="))
            {
                var parts = line.Split('=', 2);
                string key = parts[0].Trim();
                string value = parts[1].Trim();
                result[currentSection][key] = value;
            }
        }

        return result;
    }


}
