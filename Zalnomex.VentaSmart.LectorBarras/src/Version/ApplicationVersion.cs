using System.IO;
using System.Reflection;

namespace Zalnomex.VentaSmart.Version;

/// <summary>
/// Values are cached on first use and never refreshed; the static fields are not synchronized.
/// </summary>
internal static class ApplicationVersion
{
    private static string _version;
    private static string _productName;
	private static string _filename;

	public static string GetProductVersion()
    {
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
        var version = GetProductVersion();
        return $"{GetProductName()} v{version}";
    }

    public static string GetExecutionFilename()
    {
        _filename ??= Path.GetFileName(AssemblyFile.GetExecutionFileName());
		return _filename;
    }

	/// <summary>
	/// Uses the file's product version, and falls back to the assembly version if that is empty.
	/// </summary>
	private static string GetCurrentVersion()
	{
		var version = AssemblyFile.GetProductVersion();

		if (!string.IsNullOrEmpty(version))
			return version;

		return Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString() ?? string.Empty;
	}
}
