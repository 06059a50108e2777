using System.Text.Json;

namespace Talrenia.Printing.AppSettings;
/// <summary>
/// The client's settings, kept in one JSON file that the client and the settings window share.
/// </summary>
public class SettingsData
{
    public static string FilePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talrenia.Printing", "settings.json");

    public string URL { get; set; } = "http://127.0.0.1:5000";
    public string? Token { get; set; }
    public string? FileOutputPath { get; set; }

    public static SettingsData Load()
    {
        return File.Exists(FilePath) ? JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData() : new SettingsData();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
