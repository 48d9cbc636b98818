using System.Text.Json.Serialization;

namespace ZenviVo.Models;

/// <summary>
/// What the last sync wrote into the GTA folder, kept there as a hidden state file.
/// </summary>
public class SyncState
{
    [JsonPropertyName("files")] public List<SyncStateEntry> Files { get; set; } = [];
}

public class SyncStateEntry
{
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("hash")] public string Hash { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("lastWriteUtcTicks")] public long LastWriteUtcTicks { get; set; }
    /// <summary>A file the user may edit, which the sync never overwrites once changed.</summary>
    [JsonPropertyName("keep")] public bool Keep { get; set; }
}

public record SyncProgressReport(string Status, double Percentage);
