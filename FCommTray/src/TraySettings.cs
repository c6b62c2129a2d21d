/*
 * Keeps the tray's per-user settings in a JSON file, loaded with defaults and saved as indented
 * JSON. A missing, unreadable or unparsable file yields default settings, and save failures are
 * silently swallowed.
 */
using System.Text.Json;

namespace FCommTray;

/// <summary>
/// Nastavení FCommTray. Uložení: %AppData%\VELRONIX software\FCommTray\tray-settings.json
/// </summary>
public sealed class TraySettings
{
    /// <summary>
    /// Default of 300 applies when the file is missing or omits this property.
    /// </summary>
    public int LogViewerLines { get; set; } = 300;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The JSON file sits under the user's roaming AppData folder, in VELRONIX software\FCommTray.
    /// </summary>
    public static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VELRONIX software", "FCommTray", "tray-settings.json");

    public static TraySettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(FilePath)) ?? new TraySettings();
        }
        catch { }
        return new TraySettings();
    }

    public void Save()
    {
        try
        {
            // The folder is created first because WriteAllText fails when the directory does not
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { }
    }
}
