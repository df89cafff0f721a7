/*
 * Caches the product name, version and file name on first use. The version comes from the entry
 * file's product version and falls back to the assembly version.
 */
using System.Reflection;

namespace Zalnomex.VentaSmart.Version;

static class ApplicationVersion
{
    private static string? _version;
    static string? _productName;
    static string? _filename;
    public static string? GetProductVersion()
    {
        // ??= caches only non-null values, and GetCurrentVersion never returns null, so it runs
        // once; an empty result is cached too.
        _version ??= GetCurrentVersion();

        return _version;
    }

    public static string GetProductName()
    {
        _productName ??= Path.GetFileNameWithoutExtension(AssemblyFile.GetExecutionFileName()!);

        return _productName;
    }

    public static string GetProductNameAndVersion()
    {
        string version = GetProductVersion();
        // For product "app" and version "1.2.0" this gives "app v1.2.0".
        return GetProductName() + " v" + version;
    }

    public static string GetExecutionFilename()
    {
        _filename ??= Path.GetFileName(AssemblyFile.GetExecutionFileName());
        return _filename;
    }

    private static string GetCurrentVersion()
    {
        string? version = AssemblyFile.GetProductVersion();

        if(string.IsNullOrEmpty(version) is false)
        {
            return version;
        }

        return Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString() ?? string.Empty;
    }
}
