/*
 * Holds the user's display mode, insertion order and target window and persists them as indented
 * JSON in a QuellenHelfer folder under the local application data folder. Load returns defaults
 * when the file is missing, unreadable or malformed, and Save ignores write errors.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuellenHelfer;

internal sealed class AppSettings
{
    public SourceDisplayMode SourceDisplayMode { get; set; }
    public InsertionOrder InsertionOrder { get; set; }
    public WindowTargetIdentity? TargetWindow { get; set; }

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuellenHelfer", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            // A file containing JSON null also yields defaults.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            // An enum value outside the defined members, such as a hand-edited 99, discards all
            // loaded settings, including TargetWindow.
            return Enum.IsDefined(settings.SourceDisplayMode) && Enum.IsDefined(settings.InsertionOrder) ? settings : new AppSettings();
        }
        catch (IOException) { return new AppSettings(); }
        catch (UnauthorizedAccessException) { return new AppSettings(); }
        catch (JsonException) { return new AppSettings(); }
    }

    public void Save()
    {
        try
        {
            string? directory = Path.GetDirectoryName(SettingsPath);
            // Creates the folder on first save; I/O and access errors below are swallowed, so a
            // failed save reports nothing.
            if (directory is not null) Directory.CreateDirectory(directory);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
