/*
 * Loads config.ini from the executable's folder once, on first use, and turns its [Application]
 * and [API] sections into typed records. GetValue reads "Section:Key" paths from the cached
 * configuration. Each Try-load helper reads its required keys in order and gives up at the first
 * one that is missing or blank. The public getters turn that failure into an exception. Reload
 * re-reads the file into the cached root in place, so it does nothing until something has loaded
 * the configuration.
 */
using NLog;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Zalnomex.VentaSmart.Configuration;

internal record ApplicationConfig
{
    public required string WindowMain { get; init; }
    public required string WindowMainPattern { get; init; }
}
public record ApiConnection
{
    public required string PopupUrl { get; init; }
    public required string ApiUrl { get; init; }
    public required string Token { get; init; }
}

internal interface ISecureInfo
{
    string Id { get; }
    string Secure { get; }
}

internal class ConfigurationManager
{
    /// <summary>
    /// Stays null until ConfigurationInstance is first read, and Reload does nothing while it is
    /// null.
    /// </summary>
    private static Microsoft.Extensions.Configuration.IConfiguration? _configuration;

    /// <summary>
    /// Configuration.
    /// </summary>
    private static Microsoft.Extensions.Configuration.IConfiguration ConfigurationInstance
    {
        // If loading throws, for example because config.ini is absent (optional is false), the
        // field stays null and the next read tries again.
        get => _configuration ??= LoadConfiguration();
    }

    private static Microsoft.Extensions.Configuration.IConfiguration LoadConfiguration()
    {
        // Next to the executable, where ConfigurationUpdater writes it, whatever the working
        // directory.
        var basePath = AppContext.BaseDirectory;
        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddIniFile("config.ini", optional: false, reloadOnChange: true)
            .Build();

        return config;
    }

    /// <summary>
    /// Obtiene un valor de configuración a partir de un key.
    /// </summary>
    /// <param name="key">El key de configuración.</param>
    /// <returns>El valor asociado al key, o null si no existe.</returns>
    public static string? GetValue(string key)
    {
        // Section and key are joined with ':', so "API:Token" reads Token= under [API]; a missing
        // key gives null.
        return ConfigurationInstance[key];
    }

    public static ApplicationConfig GetApplicationConfig()
    {
        try
        {
            ApplicationConfig? applicationConfig;
            // On true the out value is non-null, so returning it directly is sound.
            if (TryLoadApplicationConfigFromSection(out applicationConfig))
            {
                return applicationConfig;
            }

            throw new Exception("ApplicationConfig no tiene datos en la section [Application]");
        }
        catch (Exception ex)
        {
            // The catch also receives the "no tiene datos" exception thrown just above, so callers
            // get one prefixed message; the original exception is not attached as an inner
            // exception.
            throw new Exception($"Error de configuración: {ex.Message}");
        }
    }

    public static ApiConnection GetApiConnection()
    {
        try
        {
            ApiConnection? apiConnection;
            if (TryLoadApiConnectionFromSection(out apiConnection))
            {
                return apiConnection;
            }

            throw new Exception("ApiConnection no tiene datos en la section [API]");
        }
        catch (Exception ex)
        {
            throw new Exception($"Error de configuración: {ex.Message}");
        }
    }

    private static bool TryLoadApplicationConfigFromSection(out ApplicationConfig? applicationConfig)
    {
        applicationConfig = null;

        // Whitespace-only values count as missing, just like absent keys.
        string? windowMain = GetValue("Application:WindowMain");
        if (string.IsNullOrWhiteSpace(windowMain))
            return false;

        string? windowMainPattern = GetValue("Application:WindowMainPattern");
        if (string.IsNullOrWhiteSpace(windowMainPattern))
            return false;

        applicationConfig = new ApplicationConfig
        {
            WindowMain = windowMain,
            WindowMainPattern = windowMainPattern
        };
        return true;
    }

    private static bool TryLoadApiConnectionFromSection(out ApiConnection? apiConnection)
    {
        apiConnection = null;

        // All three API keys must be non-blank; the first blank one stops the load, and later keys
        // are not read.
        string? popupUrl = GetValue("API:PopupUrl");
        if (string.IsNullOrWhiteSpace(popupUrl))
            return false;

        string? apiUrl = GetValue("API:ApiUrl");
        if (string.IsNullOrWhiteSpace(apiUrl))
            return false;

        string? token = GetValue("API:Token");
        if (string.IsNullOrWhiteSpace(token))
            return false;

        apiConnection = new ApiConnection
        {
            PopupUrl = popupUrl,
            ApiUrl = apiUrl,
            Token = token
        };
        return true;
    }

    internal static void Reload()
    {
        ((Microsoft.Extensions.Configuration.IConfigurationRoot?)_configuration)?.Reload();
    }
}
