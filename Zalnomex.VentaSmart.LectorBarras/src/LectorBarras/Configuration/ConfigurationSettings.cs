/*
 * Turns the section named Config, matched ignoring case, into string key-value pairs, writing each
 * value as JSON-style text. A private INI reader builds the same section-to-pairs shape from raw
 * text lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnomex.VentaSmart.LectorBarras.Configuration
{
    public static class ConfigurationSettings
    {
        public static Dictionary<string, string> GetVariables(Dictionary<string, Dictionary<string, object>> settings)
        {
            foreach (var (section, data) in settings)
            {
                // Only the first section named Config in any casing is used. If no section
                // matches, the result is an empty dictionary.
                if (section.Equals("Config", StringComparison.OrdinalIgnoreCase))
                {
                    return data.ToDictionary(k => k.Key, k => FormatPrimitiveJson(k.Value));
                }
            }

            return new Dictionary<string, string>();
        }

        private static string FormatPrimitiveJson(object value)
        {
            // Booleans come out lowercase, so true gives "true" rather than "True". Numbers use
            // their default ToString, and null becomes an empty string.
            return value switch
            {
                bool b => b.ToString().ToLower(),
                sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => value.ToString(),
                string s => s,
                _ => value != null ? $"{value}" : ""
            };
        }

        private static Dictionary<string, Dictionary<string, string>> ParseIni(string[] lines)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string? currentSection = null;

            foreach (var rawLine in lines)
            {
                string line = rawLine.Trim();
                // Blank lines and lines starting with ; or # are skipped as comments.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A header such as [ Config ] names the section Config. If a header repeats,
                    // that section starts again empty and its earlier keys are dropped.
                    currentSection = line[1..^1].Trim();
                    result[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (currentSection != null && line.Contains('='))
                {
                    // The line is split at the first = only, so a=b=c gives key a and value b=c. A
                    // key that repeats overwrites its earlier value.
                    var parts = line.Split('=', 2);
                    var key = parts[0].Trim();
                    var value = parts[1].Trim();
                    result[currentSection][key] = value;
                }
            }

            return result;
        }
    }
}
