using System.Text;
using System.Text.Json;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// The folder check sent with a session: files in the GTA folder that can load code into the game
/// but that the manifest does not provide, the hashes of the game's key files, and the folder tree.
/// It is advisory: the server decides what to make of it.
/// </summary>
public static class ScanService
{
    private const int MaxScannedFiles = 50_000;
    private const int MaxUnexpectedFiles = 200;
    private const int MaxTreeLength = 32 * 1024;

    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".asi", ".cs", ".cleo", ".dll", ".lua", ".sf" };

    // The game's own DLLs and the clients', at the top of the folder.
    private static readonly HashSet<string> OwnDlls = new(StringComparer.OrdinalIgnoreCase)
        { "eax.dll", "ogg.dll", "vorbis.dll", "vorbisFile.dll", "samp.dll", "bass.dll", GameLauncherService.OpenMpDllName };

    private static readonly string[] KeyFiles =
        ["gta_sa.exe", "samp.dll", GameLauncherService.OpenMpDllName, "d3d9.dll", "dinput8.dll", "vorbisFile.dll"];

    /// <summary>The report as JSON, or null when the folder does not exist.</summary>
    public static async Task<string?> BuildReportAsync(string gtaDirectory, LauncherManifest? manifest, CancellationToken cancellationToken)
    {
        var root = new DirectoryInfo(gtaDirectory);
        if (!root.Exists)
        {
            return null;
        }
        var provided = new HashSet<string>(
            (manifest?.Files ?? []).Concat(manifest?.OptionalFiles ?? []).Select(f => SyncService.NormalizeRelative(f.Path)),
            StringComparer.OrdinalIgnoreCase);

        var report = new ScanReport();
        var tree = new StringBuilder();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var entry in root.EnumerateFileSystemInfos("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = SyncService.NormalizeRelative(Path.GetRelativePath(root.FullName, entry.FullName));
            if (entry is DirectoryInfo)
            {
                if (tree.Length + relative.Length + 1 > MaxTreeLength)
                {
                    report.TreeTruncated = true;
                }
                else
                {
                    tree.Append(relative).Append('\n');
                }
                continue;
            }
            if (report.Scanned >= MaxScannedFiles)
            {
                report.Truncated = true;
                break;
            }
            report.Scanned++;
            if (report.Unexpected.Count < MaxUnexpectedFiles
                && CodeExtensions.Contains(Path.GetExtension(relative))
                && !provided.Contains(relative)
                && !OwnDlls.Contains(relative))
            {
                report.Unexpected.Add(await DescribeAsync(relative, entry.FullName, cancellationToken));
            }
        }

        foreach (var name in KeyFiles)
        {
            var path = Path.Combine(root.FullName, name);
            if (File.Exists(path))
            {
                report.KeyFiles.Add(await DescribeAsync(name, path, cancellationToken));
            }
        }
        report.Tree = tree.ToString();
        return JsonSerializer.Serialize(report, LauncherJsonContext.Default.ScanReport);
    }

    private static async Task<ScanFile> DescribeAsync(string relative, string path, CancellationToken cancellationToken) => new()
    {
        Path = relative,
        Size = new FileInfo(path).Length,
        Hash = await SyncService.ComputeSha256Async(path, cancellationToken)
    };
}
