using Microsoft.Win32;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Finds the GTA San Andreas folder and the nickname where SA-MP keeps them
/// (HKCU\Software\SAMP), and tells the game's version from its exe.
/// </summary>
public class GtaDetectionService
{
    private const string SampKeyPath = @"Software\SAMP";

    public string? DetectGtaDirectory()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SampKeyPath);
            if (key?.GetValue("gta_sa_exe") is string exe && File.Exists(exe))
            {
                return Path.GetDirectoryName(exe);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the SA-MP registry key: {ex.Message}");
        }

        string[] usualFolders =
        [
            @"C:\Games\GTA San Andreas",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Rockstar Games", "GTA San Andreas"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rockstar Games", "GTA San Andreas")
        ];
        return usualFolders.FirstOrDefault(folder => File.Exists(Path.Combine(folder, "gta_sa.exe")));
    }

    public string? DetectPlayerName()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SampKeyPath);
            return key?.GetValue("PlayerName") as string;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the SA-MP nickname: {ex.Message}");
            return null;
        }
    }

    /// <summary>Points SA-MP's installer and server browser at the same game as the launcher.</summary>
    public void SaveGtaExeToRegistry(string gtaDirectory)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SampKeyPath);
            key.SetValue("gta_sa_exe", Path.Combine(gtaDirectory, "gta_sa.exe"));
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save the GTA folder for SA-MP: {ex.Message}");
        }
    }

    /// <summary>The version by the exe's size in bytes; Unknown for any other size or an unreadable file.</summary>
    public static GtaVersion DetectGtaVersion(string exePath)
    {
        try
        {
            return new FileInfo(exePath).Length switch
            {
                14_383_616 => GtaVersion.V10Us,
                // 1.0 EU, 1.01 and Steam 3.0.
                14_405_632 or 15_806_464 or 5_697_536 => GtaVersion.Incompatible,
                _ => GtaVersion.Unknown
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GtaVersion.Unknown;
        }
    }
}
