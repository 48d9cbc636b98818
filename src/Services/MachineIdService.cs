using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenviVo.Services;

/// <summary>
/// Identifies this PC to the session server: the SHA-256 of Windows' MachineGuid, or of the
/// machine and user names where that cannot be read.
/// </summary>
public static class MachineIdService
{
    private static readonly Lazy<string> MachineId = new(() =>
    {
        var source = ReadMachineGuid() ?? $"{Environment.MachineName}\n{Environment.UserName}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    });

    public static string GetMachineId() => MachineId.Value;

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            // The 64-bit view: the x86 launcher would otherwise read WOW6432Node, which has no MachineGuid.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the machine id: {ex.Message}");
            return null;
        }
    }
}
