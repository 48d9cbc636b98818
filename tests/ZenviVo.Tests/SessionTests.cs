/*
 * Drives SessionService, AntiCheatService and ScanService against the session server of the
 * StandIns fixture. RegisterAsync returns a token, or null when the server refuses or cannot be
 * reached. AntiCheatService watches the game process in a folder, raises TokenRotated when the
 * token changes, and completes Completion when the game exits or the server rejects the token.
 * ScanService.BuildReportAsync builds the JSON folder report that is passed to RegisterAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

[Collection("stand-ins")]
public class SessionTests(StandIns standIns)
{
    /// <summary>
    /// Upper bound for every wait on the background monitor, so a hang fails the test instead of
    /// blocking it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_registered_session_rotates_its_token_while_the_game_runs_and_monitoring_ends_when_it_exits()
    {
        var token = await SessionService.RegisterAsync("Tommy_Vercetti", ClientMode.Samp, null, CancellationToken.None);
        Assert.NotNull(token);

        var gta = TestHome.NewFolder();
        using var game = TestHome.StartGame(gta);
        // The monitor needs the game folder, the token from registration and this machine's id.
        using var monitor = new AntiCheatService(gta, token, MachineIdService.GetMachineId());
        // TrySetResult keeps any later rotation from throwing, since the task can complete only
        // once.
        var rotated = new TaskCompletionSource<string>();
        monitor.TokenRotated += next => rotated.TrySetResult(next);
        monitor.Start();

        var newToken = await rotated.Task.WaitAsync(Patience);
        Assert.NotEqual(token, newToken);
        game.Kill();
        // Completion finishing after the kill shows that monitoring ends with the game.
        await monitor.Completion.WaitAsync(Patience);
    }

    [Fact]
    public async Task A_session_with_the_folder_report_is_accepted()
    {
        var gta = TestHome.NewFolder();
        File.WriteAllText(Path.Combine(gta, "gta_sa.exe"), "game");
        var report = await ScanService.BuildReportAsync(gta, null, CancellationToken.None);

        Assert.NotNull(await SessionService.RegisterAsync("Tommy_Vercetti", ClientMode.OpenMp, report, CancellationToken.None));
    }

    [Fact]
    public async Task RegisterAsync_gives_null_when_refused_or_unreachable()
    {
        // A nickname the server's rule refuses.
        Assert.Null(await SessionService.RegisterAsync("T", ClientMode.Samp, null, CancellationToken.None));

        // Binds a free port and then releases it, so nothing listens there and the request fails
        // to connect.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        SessionService.ApiBaseUrl = $"http://127.0.0.1:{port}/api/launcher/";
        try
        {
            Assert.Null(await SessionService.RegisterAsync("Tommy_Vercetti", ClientMode.Samp, null, CancellationToken.None));
        }
        finally
        {
            // Restores the shared static URL so that later tests in the collection still reach the
            // fixture's server.
            SessionService.ApiBaseUrl = standIns.Web.SessionApiUrl;
        }
    }

    [Fact]
    public async Task Monitoring_stops_when_the_server_ends_the_session()
    {
        var gta = TestHome.NewFolder();
        using var game = TestHome.StartGame(gta);
        using var monitor = new AntiCheatService(gta, "a-token-the-server-never-issued", MachineIdService.GetMachineId());
        monitor.Start();

        // The monitor ends because the server rejects the unknown token, while the game keeps
        // running, as the next assert checks.
        await monitor.Completion.WaitAsync(Patience);
        Assert.False(game.HasExited);
        game.Kill();
    }

    [Fact]
    public async Task The_folder_report_lists_code_the_manifest_does_not_provide()
    {
        var gta = TestHome.NewFolder();
        void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(gta, path))!);
            File.WriteAllText(Path.Combine(gta, path), text);
        }
        Write("gta_sa.exe", "game");
        Write("samp.dll", "client");
        Write("modloader/Pkg/p.asi", "from the manifest");
        Write("scripts/stray.asi", "stray");
        Write("readme.txt", "text");
        // The manifest path uses backslashes while the report uses forward slashes. The manifest
        // file must still not be reported as unexpected, so separators are matched regardless of
        // style.
        var manifest = new LauncherManifest { Files = [new ManifestFile { Path = "modloader\\Pkg\\p.asi" }] };

        var json = await ScanService.BuildReportAsync(gta, manifest, CancellationToken.None);
        var report = JsonSerializer.Deserialize(json!, LauncherJsonContext.Default.ScanReport)!;
        // All five files are counted. Only scripts/stray.asi is unexpected: p.asi is in the
        // manifest, and the other files are not listed as stray.
        Assert.Equal(5, report.Scanned);
        Assert.Equal(["scripts/stray.asi"], report.Unexpected.Select(f => f.Path));
        // KeyFiles holds gta_sa.exe with its SHA-256 of the content, plus samp.dll. Tree lists
        // only directories, one per line.
        Assert.Equal(TestHome.Sha256("game"u8.ToArray()), report.KeyFiles.Single(f => f.Path == "gta_sa.exe").Hash, ignoreCase: true);
        Assert.Equal(["samp.dll"], report.KeyFiles.Where(f => f.Path != "gta_sa.exe").Select(f => f.Path));
        Assert.Equal(["modloader", "modloader/Pkg", "scripts"], report.Tree.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
        // A folder that does not exist yields null rather than an empty report.
        Assert.Null(await ScanService.BuildReportAsync(Path.Combine(gta, "missing"), manifest, CancellationToken.None));
    }
}
