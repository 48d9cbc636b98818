using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviVo.Models;

/// <summary>
/// Source-generated JSON serializer context for AOT-safe serialization.
/// </summary>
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
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
public partial class LauncherJsonContext : JsonSerializerContext;
