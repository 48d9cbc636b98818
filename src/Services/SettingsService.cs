using System.Text.Json;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Loads and saves the launcher settings in %LOCALAPPDATA%\ZenviVo\settings.json.
/// </summary>
public class SettingsService
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVo", "settings.json");

    public LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath)
                && JsonSerializer.Deserialize(File.ReadAllText(SettingsPath), LauncherJsonContext.Default.LauncherSettings) is { } settings)
            {
                // Lists written as null come back empty, so callers never check for null.
                settings.RecentPlayerNames ??= [];
                settings.KnownPackages ??= [];
                settings.DisabledPackages ??= [];
                settings.EnabledOptionalPackages ??= [];
                return settings;
            }
        }
        catch (Exception ex)
        {
            // An unreadable file starts the launcher with defaults; the next save replaces it.
            Log.Warn($"Settings could not be read, using defaults: {ex.Message}");
        }
        return new LauncherSettings();
    }

    public bool Save(LauncherSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Write-then-rename, so an interrupted save never leaves a half-written file.
            var tempPath = SettingsPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, LauncherJsonContext.Default.LauncherSettings));
            File.Move(tempPath, SettingsPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Settings could not be saved", ex);
            return false;
        }
    }
}
