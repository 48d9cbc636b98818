/*
 * Checks how the game services recognise a game folder. DetectGtaVersion classifies an executable
 * by its byte size. FindGameProcess and IsGameRunning match a live process to the folder it was
 * started from. LaunchGame checks for the chosen client's library before it starts anything. Each
 * test works in its own temp folder from TestHome.NewFolder, so the tests share no state.
 */
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

public class GameTests
{
    [Fact]
    public void DetectGtaVersion_tells_the_version_by_the_exe_size()
    {
        var folder = TestHome.NewFolder();
        // Creates a file of the given length without writing any content, so the cases below
        // differ only in size.
        string Exe(string name, long size)
        {
            using var file = File.Create(Path.Combine(folder, name));
            file.SetLength(size);
            return file.Name;
        }

        Assert.Equal(GtaVersion.V10Us, GtaDetectionService.DetectGtaVersion(Exe("us.exe", 14_383_616)));
        Assert.Equal(GtaVersion.Incompatible, GtaDetectionService.DetectGtaVersion(Exe("steam.exe", 5_697_536)));
        Assert.Equal(GtaVersion.Unknown, GtaDetectionService.DetectGtaVersion(Exe("other.exe", 1234)));
        // A path that does not exist yields Unknown rather than an exception.
        Assert.Equal(GtaVersion.Unknown, GtaDetectionService.DetectGtaVersion(Path.Combine(folder, "missing.exe")));
    }

    [Fact]
    public void The_game_is_found_in_its_own_folder_only_while_it_runs()
    {
        var gta = TestHome.NewFolder();
        using var game = TestHome.StartGame(gta);

        using (var found = GameLauncherService.FindGameProcess(gta))
        {
            Assert.Equal(game.Id, found?.Id);
        }
        // The trailing separator shows that the folder match does not depend on how the path ends.
        Assert.True(GameLauncherService.IsGameRunning(gta + Path.DirectorySeparatorChar));
        Assert.False(GameLauncherService.IsGameRunning(TestHome.NewFolder()));

        game.Kill();
        // Waiting for exit before asserting keeps the last check from racing the process's
        // shutdown.
        game.WaitForExit();
        Assert.False(GameLauncherService.IsGameRunning(gta));
    }

    [Fact]
    public void LaunchGame_refuses_a_folder_without_the_chosen_clients_dll()
    {
        var gta = TestHome.NewFolder();
        var launcher = new GameLauncherService(new GtaDetectionService());
        File.WriteAllText(Path.Combine(gta, "gta_sa.exe"), "game");

        // With only gta_sa.exe present, Auto mode finds no client dll. After samp.dll is added,
        // OpenMp still throws, so the dll that is required follows the chosen mode.
        Assert.Throws<FileNotFoundException>(() => launcher.LaunchGame(gta, "Tommy_Vercetti", "127.0.0.1", 7777, "", ClientMode.Auto));
        File.WriteAllText(Path.Combine(gta, "samp.dll"), "client");
        Assert.Throws<FileNotFoundException>(() => launcher.LaunchGame(gta, "Tommy_Vercetti", "127.0.0.1", 7777, "", ClientMode.OpenMp));
    }
}
