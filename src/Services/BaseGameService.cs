/*
 * Installs a clean game in three steps. IsValid checks the manifest's release and ValidateTarget
 * checks the chosen folder; InstallAsync relies on both, since it dereferences Url and Hash
 * without null checks. It downloads the zip into the per-user downloads folder through
 * SyncService, extracts it on a worker thread, requires gta_sa.exe at the top of the target, and
 * only then deletes the archive.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Installs a clean GTA San Andreas from the release the manifest names: a zip that is downloaded,
/// checked and extracted into an empty folder.
/// </summary>
public class BaseGameService
{
    /// <summary>
    /// True only with an absolute http or https URL, a positive size and a hash that matches
    /// HexDigest64Regex; NotNullWhen lets a caller use the release without a null check once this
    /// returns true.
    /// </summary>
    public static bool IsValid([NotNullWhen(true)] BaseGameRelease? release)
    {
        return release != null
               && Uri.TryCreate(release.Url, UriKind.Absolute, out var url)
               && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
               && release.Size > 0
               && Regexes.HexDigest64Regex().IsMatch(release.Hash ?? string.Empty);
    }

    /// <summary>A message for the user when the game cannot go into this folder, else null.</summary>
    public static string? ValidateTarget(string folder)
    {
        // Resolving and trimming lets "C:\Games\" and "C:\Games" compare as the same folder.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // An x86 process is told Program Files (x86) for both folders; the 64-bit one is in ProgramW6432.
        foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("ProgramW6432") ?? "" })
        {
            var root = Path.TrimEndingDirectorySeparator(programFiles);
            // Appending the separator keeps a sibling such as "C:\Program Files Games" from
            // matching "C:\Program Files"; an empty root, from an unset ProgramW6432, is skipped.
            if (root.Length > 0
                && (target.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                return "Windows does not let programs write under Program Files. Choose another folder, for example C:\\Games\\GTA San Andreas.";
            }
        }
        // A folder that does not exist yet passes, because extraction creates it.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            return "The game can only be installed into an empty folder. Choose an empty or new folder.";
        }
        return null;
    }

    public async Task InstallAsync(BaseGameRelease release, string target, IProgress<SyncProgressReport>? progress, CancellationToken cancellationToken)
    {
        // Named by its hash, so an interrupted download of the same release resumes.
        var archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenviVo", "downloads", $"gta-sa-{release.Hash!.ToLowerInvariant()}.zip");
        await SyncService.DownloadToAsync(new Uri(release.Url!), release.Name ?? "GTA San Andreas", release.Size, release.Hash,
            archive, SyncService.DownloadProgress(release.Size, progress), cancellationToken);

        await Task.Run(() => Extract(archive, target, progress, cancellationToken), cancellationToken);
        // A zip that wraps the game in a subfolder fails here, because the exe must sit directly
        // in the target.
        if (!File.Exists(Path.Combine(target, "gta_sa.exe")))
        {
            throw new InvalidDataException("The downloaded game has no gta_sa.exe.");
        }
        // The archive is removed only after a full success; any exception above leaves it in place
        // for the next attempt.
        File.Delete(archive);
    }

    private static void Extract(string archive, string target, IProgress<SyncProgressReport>? progress, CancellationToken cancellationToken)
    {
        // The trailing separator stops the prefix check below from accepting a sibling, such as
        // "C:\GameX" for root "C:\Game".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        var entries = zip.Entries;
        for (var i = 0; i < entries.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[i];
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // An entry such as "../evil.dll" resolves outside the root and stops extraction;
            // entries already written stay on disk.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The game archive holds a path outside the folder: {entry.FullName}");
            }
            // Entries ending in a separator are folders.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Overwrite lets a retry extract into a folder a failed run has partly filled.
                entry.ExtractToFile(destination, overwrite: true);
            }
            // For the 3rd of 200 entries this reports "Extracting 3 / 200" at 1.5 percent.
            progress?.Report(new SyncProgressReport($"Extracting {i + 1} / {entries.Count}", (double)(i + 1) / entries.Count * 100));
        }
    }
}
