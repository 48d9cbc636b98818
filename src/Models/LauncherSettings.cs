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

    public string GtaDirectory { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public string ServerPassword { get; set; } = string.Empty;
    public ClientMode ClientMode { get; set; }
    public List<string> RecentPlayerNames { get; set; } = [];
    /// <summary>The last manifest's package list, shown at start before any network call.</summary>
    public List<ModPackage> KnownPackages { get; set; } = [];
    /// <summary>Standard packages the user switched off (opt-out).</summary>
    public List<string> DisabledPackages { get; set; } = [];
    /// <summary>Optional packages the user switched on (opt-in).</summary>
    public List<string> EnabledOptionalPackages { get; set; } = [];
    /// <summary>Another manifest address, such as a staging or local mod server.</summary>
    public string? ManifestUrlOverride { get; set; }
    public string? SessionToken { get; set; }
    public string? SessionPlayerName { get; set; }
    public string? SessionGtaDirectory { get; set; }
    /// <summary>"path|size" of a gta_sa.exe the user chose to launch although it is not 1.0 US.</summary>
    public string? AcceptedGtaExe { get; set; }
    public bool TosAccepted { get; set; }
    public string? TosVersion { get; set; }
    public string? TosAcceptedTimestamp { get; set; }
}
