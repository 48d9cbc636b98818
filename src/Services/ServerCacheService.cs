using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Fills SA-MP 0.3.DL's model cache for the server ahead of the game, from the manifest's
/// serverCache list, so the game does not download the models when it connects. The cache is
/// Documents\GTA San Andreas User Files\SAMP\cache\&lt;server IP&gt;.&lt;port&gt;\, each model named
/// by its CRC (0x1A2B3C4D.dff / .txd).
/// </summary>
public static class ServerCacheService
{
    public static async Task SyncAsync(
        LauncherManifest manifest,
        string manifestUrl,
        string host,
        int port,
        bool forceVerify,
        IProgress<SyncProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (manifest.ServerCache is not { Count: > 0 } entries)
        {
            return;
        }

        if (await ServerQueryService.ResolveIPv4Async(host, cancellationToken) is not { } address)
        {
            // As the status query does: an unresolvable host leaves the cache as it is.
            Log.Warn($"Server cache skipped, {host} does not resolve");
            return;
        }
        var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GTA San Andreas User Files", "SAMP", "cache", $"{address}.{port}");
        var baseUri = SyncService.GetBaseUri(manifestUrl, manifest);

        // A cached file of the right size is trusted, unless Verify asked for its hash.
        var outOfDate = new List<(ManifestFile File, string LocalPath)>();
        for (var i = 0; i < entries.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[i];
            var fileName = SyncService.NormalizeRelative(entry.Path).Split('/')[^1];
            // The name becomes a path in the cache folder, so only a model name and a proper hash pass.
            if (!Regexes.ModelFileNameRegex().IsMatch(fileName) || !Regexes.HexDigest64Regex().IsMatch(entry.Hash))
            {
                Log.Warn($"Server cache entry skipped: {entry.Path}");
                continue;
            }
            var localPath = Path.Combine(cacheFolder, fileName);
            var info = new FileInfo(localPath);
            if (!info.Exists || info.Length != entry.Size
                || (forceVerify && !string.Equals(await SyncService.ComputeSha256Async(localPath, cancellationToken), entry.Hash, StringComparison.OrdinalIgnoreCase)))
            {
                outOfDate.Add((entry, localPath));
            }
            progress?.Report(new SyncProgressReport($"Verifying server cache {i + 1} / {entries.Count}", (double)(i + 1) / entries.Count * 100));
        }

        if (outOfDate.Count == 0)
        {
            return;
        }
        Log.Info($"Server cache: {outOfDate.Count} models to download into {cacheFolder}");
        var report = SyncService.DownloadProgress(outOfDate.Sum(f => f.File.Size), progress);
        foreach (var (file, localPath) in outOfDate)
        {
            await SyncService.DownloadFileAsync(baseUri, file, localPath, report, cancellationToken);
        }
    }
}
