using System.Text.Json.Serialization;

namespace ZenviVo.Models;

/// <summary>
/// The mod server's signed manifest: the files to sync, the packages they belong to, and what the
/// window shows (news, promo tiles, the clean game and launcher releases).
/// </summary>
public class LauncherManifest
{
    [JsonPropertyName("serverIp")] public string? ServerIp { get; set; }
    [JsonPropertyName("serverPort")] public int ServerPort { get; set; }
    [JsonPropertyName("baseDownloadUrl")] public string? BaseDownloadUrl { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
    [JsonPropertyName("optionalFiles")] public List<ManifestFile>? OptionalFiles { get; set; }
    [JsonPropertyName("packages")] public List<ModPackage> Packages { get; set; } = [];
    [JsonPropertyName("optionalPackages")] public List<ModPackage>? OptionalPackages { get; set; }
    [JsonPropertyName("lockedPackages")] public List<ModPackage>? LockedPackages { get; set; }
    [JsonPropertyName("retired")] public List<string>? Retired { get; set; }
    [JsonPropertyName("news")] public List<NewsItem>? News { get; set; }
    [JsonPropertyName("promos")] public List<PromoTile>? Promos { get; set; }
    [JsonPropertyName("baseGame")] public BaseGameRelease? BaseGame { get; set; }
    [JsonPropertyName("launcher")] public LauncherRelease? Launcher { get; set; }
    [JsonPropertyName("serverCache")] public List<ManifestFile>? ServerCache { get; set; }
}

public class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    /// <summary>SHA-256 of the file, as hex.</summary>
    [JsonPropertyName("hash")] public string Hash { get; set; } = string.Empty;
    /// <summary>False for a file the user may edit (such as InterfaceEditor.ini): it is kept once changed.</summary>
    [JsonPropertyName("overwrite")] public bool Overwrite { get; set; } = true;
}

public class ModPackage
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    /// <summary>The package's folder under modloader/.</summary>
    [JsonPropertyName("folder")] public string Folder { get; set; } = string.Empty;
    /// <summary>Paths of the package outside modloader/; one ending in '/' stands for a folder.</summary>
    [JsonPropertyName("files")] public List<string> Files { get; set; } = [];
    [JsonPropertyName("warning")] public string? Warning { get; set; }
    [JsonPropertyName("locked")] public bool Locked { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }

    /// <summary>The package's identity in settings and sync: its Id where set, else its Folder.</summary>
    [JsonIgnore] public string Key => string.IsNullOrWhiteSpace(Id) ? Folder : Id;
}

public class NewsItem
{
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
}

public class PromoTile
{
    [JsonPropertyName("slot")] public string? Slot { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("caption")] public string? Caption { get; set; }
    [JsonPropertyName("image")] public string? Image { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>One colour, or two separated by a comma for a top-to-bottom gradient.</summary>
    [JsonPropertyName("colors")] public string? Colors { get; set; }
}

public class BaseGameRelease
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("unpackedSize")] public long UnpackedSize { get; set; }
    [JsonPropertyName("hash")] public string? Hash { get; set; }
}

public class LauncherRelease
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("hash")] public string? Hash { get; set; }
}
