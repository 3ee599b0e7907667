using System.Text.Json;

namespace MX36App.Models;

/// <summary>
/// Per-user settings, kept as JSON under the user's application-data folder. A missing or
/// unreadable file loads the defaults.
/// </summary>
public class AppSettings
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MX36Suite", "settings.json");

    public bool CheckForUpdates { get; set; } = true;
    public DateTime LastUpdateCheck { get; set; }
    public bool ShowMicInMeter { get; set; } = true;
    public bool ShowMicControls { get; set; } = true;
    public bool ShowLineInMeters { get; set; } = true;
    public bool ShowLineInControls { get; set; } = true;
    public bool ShowDanteAuxMeter { get; set; } = true;

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
