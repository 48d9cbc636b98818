/*
 * Exercises BaseGameService against zip releases that the shared StandIns fixture serves over
 * HTTP. InstallAsync fetches a release, extracts it into a target folder, reports progress and
 * removes the archive. It refuses archives that lack gta_sa.exe or that hold paths leading out of
 * the target. ReleaseTests covers ValidateTarget and UpdateService.IsUpdateAvailable, which need
 * no server.
 */
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

[Collection("stand-ins")]
public class InstallTests(StandIns standIns)
{
    private readonly BaseGameService _service = new();

    [Fact]
    public async Task The_clean_game_is_extracted_into_an_empty_folder_and_the_archive_removed()
    {
        var release = standIns.PublishZip("game.zip", ("gta_sa.exe", "game"), ("models/gta3.img", "models"));
        var target = Path.Combine(TestHome.NewFolder(), "GTA San Andreas");
        // The download folder under local application data; because TestHome points HOME at a temp
        // folder, this path resolves inside that folder.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVo", "downloads");
        var reports = new List<SyncProgressReport>();

        await _service.InstallAsync(release, target, new SynchronousProgress(reports.Add), CancellationToken.None);
        Assert.Equal("game", File.ReadAllText(Path.Combine(target, "gta_sa.exe")));
        Assert.Equal("models", File.ReadAllText(Path.Combine(target, "models", "gta3.img")));
        // No file whose name contains the release hash may remain, so the downloaded archive was
        // deleted after extraction.
        Assert.DoesNotContain(Directory.GetFiles(downloads), f => f.Contains(release.Hash!, StringComparison.OrdinalIgnoreCase));
        // Reports arrive synchronously, so the last one is the final extraction step: entry 2 of
        // 2.
        Assert.Equal("Extracting 2 / 2", reports[^1].Status);
    }

    [Fact]
    public async Task An_archive_without_the_game_or_with_a_path_outside_the_folder_is_refused()
    {
        // The archive has no gta_sa.exe entry, so it is refused with InvalidDataException.
        var noGame = standIns.PublishZip("no-game.zip", ("readme.txt", "text"));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => _service.InstallAsync(noGame, Path.Combine(TestHome.NewFolder(), "gta"), null, CancellationToken.None));

        // The entry ../escaped.txt would resolve to the parent of the target. The install must
        // throw and must not write that file.
        var escaping = standIns.PublishZip("escaping.zip", ("gta_sa.exe", "game"), ("../escaped.txt", "outside"));
        var parent = TestHome.NewFolder();
        await Assert.ThrowsAsync<InvalidDataException>(
            () => _service.InstallAsync(escaping, Path.Combine(parent, "gta"), null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(parent, "escaped.txt")));
    }

    /// <summary>
    /// Calls back on the reporting thread, unlike Progress&lt;T&gt;, which posts to a captured
    /// context. As a result, every report is already in the list when InstallAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<SyncProgressReport> report) : IProgress<SyncProgressReport>
    {
        public void Report(SyncProgressReport value) => report(value);
    }
}

public class ReleaseTests
{
    [Fact]
    public void ValidateTarget_takes_an_empty_folder_only()
    {
        var folder = TestHome.NewFolder();
        // ValidateTarget returns null for an acceptable folder and a non-null value once the
        // folder holds any file.
        Assert.Null(BaseGameService.ValidateTarget(folder));
        File.WriteAllText(Path.Combine(folder, "save.txt"), "mine");
        Assert.NotNull(BaseGameService.ValidateTarget(folder));
    }

    [Fact]
    public void IsUpdateAvailable_offers_only_a_newer_release_from_the_manifests_host()
    {
        var manifestUri = new Uri("https://gameserver.example/mods/manifest.json");
        // Builds a manifest that offers a launcher at the given version and URL; size and hash are
        // fixed values.
        LauncherManifest Offer(string version, string url) => new()
        {
            Launcher = new LauncherRelease { Version = version, Url = url, Size = 1024, Hash = new string('a', 64) }
        };

        // Only a higher version from the manifest's own host counts as an update. An equal version
        // or a different host is rejected.
        Assert.True(UpdateService.IsUpdateAvailable(Offer("99.0.0", "https://gameserver.example/launcher/ZenviVo.exe"), manifestUri));
        Assert.False(UpdateService.IsUpdateAvailable(Offer(UpdateService.CurrentVersion, "https://gameserver.example/launcher/ZenviVo.exe"), manifestUri));
        Assert.False(UpdateService.IsUpdateAvailable(Offer("99.0.0", "https://elsewhere.example/ZenviVo.exe"), manifestUri));
    }
}
