/*
 * Reads settings from config.ini in the current working directory. The configuration is built on
 * the first lookup and then cached in a static field, and the file is reloaded when it changes.
 * GetApiConnection reads the ApiUrl and Token keys from the [API] section. Any failure, including
 * a missing file, reaches the caller as an exception whose message starts with "Error de
 * configuración: ".
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Zalnomex.VentaSmart.Configuration
{
    internal class ConfigurationManager
    {
        private static IConfiguration? _configuration;

        private static IConfiguration? ConfigurationInstance
        {
            get
            {
                if (_configuration == null)
                {
                    _configuration = LoadConfiguration();
                }
                return _configuration;
            }
        }

        private static IConfiguration LoadConfiguration()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddIniFile("config.ini", optional: false, reloadOnChange: true);

            return builder.Build();
        }

        /// <summary>
        /// Keys use ':' to name a section, so "API:Token" reads Token under [API]. An absent key
        /// returns null.
        /// </summary>
        public static string? GetValue(string key)
        {
            return ConfigurationInstance?[key];
        }

        public static ApiConnection GetApiConnection()
        {
            try
            {
                if (TryLoadApiConnectionFromSection(out var apiConnection))
                {
                    return apiConnection;
                }

                // The catch below also wraps this exception, so callers always see the prefixed
                // message.
                throw new Exception("ApiConnection no tiene datos en la section [API]");
            }
            catch (Exception ex)
            {
                throw new Exception("Error de configuración: " + ex.Message);
            }
        }

        private static bool TryLoadApiConnectionFromSection(out ApiConnection apiConnection)
        {
            apiConnection = null;
            var apiUrl = GetValue("API:ApiUrl");
            // A blank or whitespace-only value counts as missing, so the method returns false and
            // apiConnection stays null.
            if (string.IsNullOrWhiteSpace(apiUrl)) return false;

            var token = GetValue("API:Token");
            if (string.IsNullOrWhiteSpace(token)) return false;

            apiConnection = new ApiConnection { ApiUrl = apiUrl, Token = token };
            return true;
        }
    }
}
