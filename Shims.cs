// Members that the code calls and net48 lacks; compiled into every program.
namespace System
{
    internal static class NetShims
    {
        public static void Deconstruct<TKey, TValue>(this Collections.Generic.KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this Collections.Generic.IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) =>
            dictionary.TryGetValue(key, out var value) ? value : defaultValue;

        extension(nuint)
        {
            public static bool TryParse(string? s, out nuint result)
            {
                var parsed = ulong.TryParse(s, out var value) && (UIntPtr.Size == 8 || value <= uint.MaxValue);
                result = parsed ? (nuint)value : 0;
                return parsed;
            }
        }

        extension(string)
        {
            public static string Join<T>(char separator, Collections.Generic.IEnumerable<T> values) => string.Join(separator.ToString(), values);
        }

        extension(Diagnostics.Process)
        {
            /// <summary>
            /// The running processes of a program, as Windows lists them by name. Mono names every other
            /// Mono process after the runtime (mono-sgen), so there a Mono process whose command line runs
            /// "&lt;name&gt;.exe" is one of them too.
            /// </summary>
            public static Diagnostics.Process[] GetProcessesByProgramName(string processName)
            {
                var processes = new Collections.Generic.List<Diagnostics.Process>(Diagnostics.Process.GetProcessesByName(processName));
                if (Type.GetType("Mono.Runtime") == null)
                    return processes.ToArray();
                foreach (var process in Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        if (processes.Exists(p => p.Id == process.Id) || !process.ProcessName.StartsWith("mono", StringComparison.Ordinal))
                            continue;
                        // The assembly is the first argument after the runtime's options.
                        var assembly = IO.File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
                        if (assembly != null && IO.Path.GetExtension(assembly).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                            && IO.Path.GetFileNameWithoutExtension(assembly) == processName)
                            processes.Add(process);
                    }
                    catch (Exception)
                    {
                        // The process ended while it was read.
                    }
                }
                return processes.ToArray();
            }
        }

        public static string[] Split(this string text, char separator, int count) => text.Split(new[] { separator }, count);

        public static bool Contains(this string text, string value, StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;

        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new Text.StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }

        public static Net.Http.HttpResponseMessage Send(this Net.Http.HttpClient client, Net.Http.HttpRequestMessage request) =>
            Threading.Tasks.Task.Run(() => client.SendAsync(request)).GetAwaiter().GetResult();

        public static IO.Stream ReadAsStream(this Net.Http.HttpContent content) =>
            Threading.Tasks.Task.Run(() => content.ReadAsStreamAsync()).GetAwaiter().GetResult();
    }
}

#if WINFORMS
namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    internal static class ApplicationShims
    {
        extension(Application)
        {
            /// <summary>net48 takes the DPI mode from the manifest; here the call changes nothing.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
#endif
