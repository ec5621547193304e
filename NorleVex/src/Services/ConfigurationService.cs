/*
 * Loads AppConfig from appsettings.json in the base directory, or from a path given internally. It
 * returns defaults when the file is missing.
 */
using System;
using System.IO;
using System.Text.Json;
using NorleVex.Models;

namespace NorleVex.Services;

public class ConfigurationService
{
    private readonly string _configPath;

    public ConfigurationService() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"))
    {
    }

    internal ConfigurationService(string configPath)
    {
        _configPath = configPath;
    }

    public AppConfig Load()
    {
        if (!File.Exists(_configPath))
        {
            return new AppConfig();
        }

        var json = File.ReadAllText(_configPath);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Property names match case-insensitively. A JSON "null" body yields defaults, while
        // malformed JSON throws JsonException.
        return JsonSerializer.Deserialize<AppConfig>(json, options) ?? new AppConfig();
    }
}
