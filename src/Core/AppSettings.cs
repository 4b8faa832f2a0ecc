using System.Text.Json;

namespace TelviRix.Core;

/// <summary>User choices kept between runs in <see cref="ToolPaths.SettingsFile"/>.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Apk { get; set; } = "";
    public string Manifest { get; set; } = "";
    public string Keystore { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Library { get; set; } = "";
    /// <summary>Address of the licence server, for example http://127.0.0.1:8765.</summary>
    public string LicenseServer { get; set; } = "";

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(ToolPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ToolPaths.SettingsFile), Options) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(ToolPaths.ConfigDir);
        File.WriteAllText(ToolPaths.SettingsFile, JsonSerializer.Serialize(this, Options));
    }
}
