/*
 * Data shapes for the launcher's session exchange, read and written as JSON. A challenge answer
 * hands out a nonce, which the session request carries back with a timestamp, proof, key version
 * and machine id, plus an optional folder scan report and its signature. The session and poll
 * answers both carry an ok flag and a token, and AntiCheatService keeps polling with the latest
 * token.
 */
using System.Text.Json.Serialization;

namespace ZenviVo.Models;

public class ChallengeResponse
{
    /// <summary>A single-use value the session request must carry.</summary>
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
}

public class SessionRequest
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("client")] public string Client { get; set; } = string.Empty;
    /// <summary>
    /// Report and ReportSig are left out of the JSON when null, so a request without a scan sends
    /// neither key.
    /// </summary>
    [JsonPropertyName("report"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Report { get; set; }
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = string.Empty;
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("proof")] public string Proof { get; set; } = string.Empty;
    [JsonPropertyName("key_version")] public int KeyVersion { get; set; }
    [JsonPropertyName("machine_id")] public string MachineId { get; set; } = string.Empty;
    [JsonPropertyName("report_sig"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReportSig { get; set; }
}

public class SessionResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
}

/// <summary>
/// AntiCheatService treats a missing body or Ok false as the server ending the session; a non-empty
/// Token that differs from the current one replaces it and raises TokenRotated.
/// </summary>
public class PollResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
}

/// <summary>
/// The folder check sent with a session: what could load code into the game beyond the manifest.
/// </summary>
public class ScanReport
{
    [JsonPropertyName("scanned")] public int Scanned { get; set; }
    [JsonPropertyName("truncated")] public bool Truncated { get; set; }
    [JsonPropertyName("unexpected")] public List<ScanFile> Unexpected { get; set; } = [];
    [JsonPropertyName("key")] public List<ScanFile> KeyFiles { get; set; } = [];
    [JsonPropertyName("tree")] public string Tree { get; set; } = string.Empty;
    [JsonPropertyName("treeTruncated")] public bool TreeTruncated { get; set; }
}

public class ScanFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("hash")] public string Hash { get; set; } = string.Empty;
}
