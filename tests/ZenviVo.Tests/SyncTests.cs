/*
 * Exercises SyncService and ServerCacheService against files that the StandIns fixture publishes.
 * SyncAsync brings a game folder in line with a manifest: it downloads active files, leaves out
 * disabled packages and unchosen optional ones, deletes retired paths and writes a state file in
 * the folder. A file whose size and write time are unchanged is kept without hashing unless
 * forceVerify is set. A file marked not to overwrite follows the manifest only until the user
 * edits it. FetchManifestAsync needs a matching signature served beside the manifest and at least
 * one file.
 */
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

[Collection("stand-ins")]
public class SyncTests(StandIns standIns)
{
    /// <summary>
    /// The set of disabled packages; empty means every package is active.
    /// </summary>
    private static readonly HashSet<string> NoPackages = [];
    private readonly SyncService _sync = new();

    [Fact]
    public async Task FetchManifest_takes_a_signed_manifest_and_refuses_a_bad_signature_or_no_files()
    {
        var url = standIns.Url("fetch/manifest.json");
        var manifestPath = Path.Combine(standIns.Content, "fetch", "manifest.json");
        standIns.Publish("fetch", "manifest.json", """{ "files": [ { "path": "a.asi", "size": 1, "hash": "00" } ] }""");
        Assert.Equal("a.asi", Assert.Single((await _sync.FetchManifestAsync(url)).Files).Path);

        // The signature of the manifest as it was, kept beside a manifest that changed since.
        using var http = new HttpClient();
        // Saves the signature the host served for the first manifest as a file beside it, then
        // changes the manifest, so the signature no longer matches.
        File.WriteAllText(manifestPath + ".sig", await http.GetStringAsync(url + ".sig"));
        File.WriteAllText(manifestPath, """{ "files": [ { "path": "b.asi", "size": 1, "hash": "00" } ] }""");
        await Assert.ThrowsAsync<InvalidDataException>(() => _sync.FetchManifestAsync(url));

        // With the saved signature gone, the fetch is signed as the first one was, so this refusal
        // comes from the empty file list.
        File.Delete(manifestPath + ".sig");
        File.WriteAllText(manifestPath, """{ "files": [] }""");
        await Assert.ThrowsAsync<InvalidDataException>(() => _sync.FetchManifestAsync(url));
    }

    [Fact]
    public async Task Play_syncs_the_active_files_follows_package_choices_and_removes_retired_paths()
    {
        var gta = TestHome.NewFolder();
        var url = standIns.Url("play/manifest.json");
        var manifest = new LauncherManifest
        {
            Files = [standIns.Publish("play", "loose.asi", "loose"), standIns.Publish("play", "modloader/Pkg/p.txt", "pkg")],
            Packages = [new ModPackage { Folder = "Pkg" }],
            OptionalFiles = [standIns.Publish("play", "extras/o.asi", "optional")],
            OptionalPackages = [new ModPackage { Id = "extras", Files = ["extras/"], Warning = "May crash" }],
            Retired = ["old/"]
        };
        // A leftover under the retired folder; the first sync must delete the whole folder.
        Directory.CreateDirectory(Path.Combine(gta, "old"));
        File.WriteAllText(Path.Combine(gta, "old", "stale.asi"), "stale");
        var packageFile = Path.Combine(gta, "modloader", "Pkg", "p.txt");
        var optionalFile = Path.Combine(gta, "extras", "o.asi");

        // Pkg is disabled and the extras optional package is not chosen, so only loose.asi lands.
        await _sync.SyncAsync(gta, url, manifest, new HashSet<string> { "Pkg" }, forceVerify: false);
        Assert.Equal("loose", File.ReadAllText(Path.Combine(gta, "loose.asi")));
        Assert.False(File.Exists(packageFile));
        Assert.False(File.Exists(optionalFile));
        Assert.False(Directory.Exists(Path.Combine(gta, "old")));
        // The state file is written in the game folder after a sync.
        Assert.True(File.Exists(Path.Combine(gta, ".ralvorio_manifest.json")));

        // With no package disabled and extras chosen, both the package file and the optional file
        // arrive; the package's warning does not block them.
        await _sync.SyncAsync(gta, url, manifest, NoPackages, forceVerify: false, enabledOptionalPackages: new HashSet<string> { "extras" });
        Assert.Equal("pkg", File.ReadAllText(packageFile));
        Assert.Equal("optional", File.ReadAllText(optionalFile));

        // Disabling Pkg and dropping extras again removes the files that the previous sync placed.
        await _sync.SyncAsync(gta, url, manifest, new HashSet<string> { "Pkg" }, forceVerify: false);
        Assert.False(File.Exists(packageFile));
        Assert.False(File.Exists(optionalFile));
    }

    [Fact]
    public async Task A_kept_file_follows_the_manifest_until_the_user_edits_it()
    {
        var gta = TestHome.NewFolder();
        var url = standIns.Url("kept/manifest.json");
        var ini = Path.Combine(gta, "InterfaceEditor.ini");
        // Each call publishes new text under the same path with overwrite turned off, then syncs.
        async Task SyncKept(string text) => await _sync.SyncAsync(gta, url,
            new LauncherManifest { Files = [standIns.Publish("kept", "InterfaceEditor.ini", text, overwrite: false)] }, NoPackages, forceVerify: false);

        await SyncKept("hotkey=F1");
        // A kept file that nobody has touched follows manifest changes.
        await SyncKept("hotkey=F2");
        Assert.Equal("hotkey=F2", File.ReadAllText(ini));

        // After a local edit, later manifest text is not written over the user's content.
        File.WriteAllText(ini, "hotkey=F9 mine");
        await SyncKept("hotkey=F3");
        Assert.Equal("hotkey=F9 mine", File.ReadAllText(ini));
    }

    [Fact]
    public async Task Verify_repairs_a_same_size_corruption_that_Play_trusts()
    {
        var gta = TestHome.NewFolder();
        var url = standIns.Url("verify/manifest.json");
        var manifest = new LauncherManifest { Files = [standIns.Publish("verify", "a.asi", "original")] };
        var path = Path.Combine(gta, "a.asi");
        await _sync.SyncAsync(gta, url, manifest, NoPackages, forceVerify: false);

        // The same length and the restored write time hide the corruption from a check on size and
        // time.
        var stamp = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "corrupt!");
        File.SetLastWriteTimeUtc(path, stamp);
        // The normal sync leaves the corrupted file alone because its size and time still match.
        await _sync.SyncAsync(gta, url, manifest, NoPackages, forceVerify: false);
        Assert.Equal("corrupt!", File.ReadAllText(path));

        // forceVerify hashes the file and restores the published content.
        await _sync.SyncAsync(gta, url, manifest, NoPackages, forceVerify: true);
        Assert.Equal("original", File.ReadAllText(path));
    }

    [Fact]
    public async Task A_partial_download_that_fails_verification_is_downloaded_again()
    {
        var gta = TestHome.NewFolder();
        var content = new string('x', 4096);
        var manifest = new LauncherManifest { Files = [standIns.Publish("resume", "big.asi", content)] };
        // A leftover .download partial whose bytes do not match the file. Sync must discard it and
        // end with the full 4096 bytes.
        File.WriteAllText(Path.Combine(gta, "big.asi.download"), "not the start of the file");

        await _sync.SyncAsync(gta, standIns.Url("resume/manifest.json"), manifest, NoPackages, forceVerify: false);
        Assert.Equal(content, File.ReadAllText(Path.Combine(gta, "big.asi")));
    }

    [Fact]
    public async Task The_server_cache_is_filled_for_the_servers_address_with_model_files_only()
    {
        var url = standIns.Url("cache/manifest.json");
        var manifest = new LauncherManifest
        {
            ServerCache = [standIns.Publish("cache", "models/0x1A2B3C4D.dff", "model"), standIns.Publish("cache", "models/notes.txt", "notes")]
        };
        // One cache folder per server under Documents, named by the resolved address and the port.
        // Here localhost must resolve to 127.0.0.1.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GTA San Andreas User Files", "SAMP", "cache", "127.0.0.1.7777");
        var model = Path.Combine(folder, "0x1A2B3C4D.dff");

        await ServerCacheService.SyncAsync(manifest, url, "localhost", 7777, forceVerify: false);
        // Only the .dff model lands; notes.txt is left out.
        Assert.Equal(["0x1A2B3C4D.dff"], Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Equal("model", File.ReadAllText(model));

        // The edit keeps the same length, so a normal sync keeps it and only forceVerify restores
        // the published model.
        File.WriteAllText(model, "MODEL");
        await ServerCacheService.SyncAsync(manifest, url, "localhost", 7777, forceVerify: false);
        Assert.Equal("MODEL", File.ReadAllText(model));
        await ServerCacheService.SyncAsync(manifest, url, "localhost", 7777, forceVerify: true);
        Assert.Equal("model", File.ReadAllText(model));
    }

    [Fact]
    public async Task The_server_cache_is_left_as_it_is_when_the_servers_host_does_not_resolve()
    {
        var manifest = new LauncherManifest { ServerCache = [standIns.Publish("unresolved", "models/0x0BADF00D.dff", "model")] };
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GTA San Andreas User Files", "SAMP", "cache");
        Directory.CreateDirectory(cache);
        // Snapshot of the cache root. The reserved .invalid name never resolves, so the sync must
        // leave the cache unchanged, with no folder created.
        var before = Directory.GetFileSystemEntries(cache);

        await ServerCacheService.SyncAsync(manifest, standIns.Url("unresolved/manifest.json"), "nothing.invalid", 7777, forceVerify: false);
        Assert.Equal(before, Directory.GetFileSystemEntries(cache));
    }
}
