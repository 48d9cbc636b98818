using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVo.Models;

/// <summary>
/// Persistent launcher settings stored as JSON.
/// </summary>
public class LauncherSettings
{
    /// <summary>
    /// A settings file missing any of these flags deserializes them as false.
    /// </summary>
    public bool ModsEnabled { get; set; }
    /// <summary>
    /// Initializer applies only when the JSON has no ActiveMod property; an explicit null in the
    /// file still overwrites it with null.
    /// </summary>
    public string ActiveMod { get; set; } = "None";
    public bool DeveloperMode { get; set; }
    public bool SkipReview { get; set; }
    public bool AdvancedFeatures { get; set; }
}

/// <summary>
/// Source-generated JSON context for trim-safe serialization.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(LauncherManifest))]
[JsonSerializable(typeof(LauncherSettings))]
[JsonSerializable(typeof(SyncState))]
[JsonSerializable(typeof(SessionRequest))]
[JsonSerializable(typeof(SessionResponse))]
[JsonSerializable(typeof(ChallengeResponse))]
[JsonSerializable(typeof(PollResponse))]
[JsonSerializable(typeof(ScanReport))]
[JsonSerializable(typeof(List<ScanFile>))]
[JsonSerializable(typeof(List<string>))]
public partial class LauncherJsonContext : JsonSerializerContext;
