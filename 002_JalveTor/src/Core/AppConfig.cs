using System;
using System.IO;
using System.Text.Json;

namespace JalveTor.Core;

/// <summary>
/// The Manager's settings, read from <see cref="FileName"/> beside the program: where the licence
/// server is and how often the heartbeat runs. No address is fixed in code.
/// </summary>
public sealed class AppConfig
{
    public const string FileName = "JalveTor.settings.json";

    /// <summary>Base address of the licence server, e.g. http://127.0.0.1:8787/.</summary>
    public string ServerUrl { get; set; } = "";

    public double HeartbeatHours { get; set; } = 6;

    /// <summary>A missing or unreadable file gives the defaults (no server address).</summary>
    public static AppConfig Load()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, FileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
        }
        catch { /* defaults */ }
        return new AppConfig();
    }
}
