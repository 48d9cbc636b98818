using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ServerStub;
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

internal static class TestHome
{
    // The services keep their files under the user's folders (settings, log and downloads under
    // .local/share, the model cache under Documents); the tests get a home of their own.
    [ModuleInitializer]
    internal static void Create()
    {
        var home = Directory.CreateTempSubdirectory("zenvivo-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("zenvivo-").FullName;

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>A stand-in game: a copy of sleep named gta_sa, run from the folder.</summary>
    public static Process StartGame(string gtaDirectory)
    {
        var exe = Path.Combine(gtaDirectory, "gta_sa");
        File.Copy("/bin/sleep", exe);
        return Process.Start(exe, "60");
    }
}

/// <summary>The stand-in web host and session server, pointed at by the launcher's settings.</summary>
public sealed class StandIns : IDisposable
{
    public StandIns()
    {
        Web = new WebHost(Content);
        Web.Start();
        SyncService.ManifestPublicKeyOverride = Web.PublicKey;
        SessionService.ApiBaseUrl = Web.SessionApiUrl;
    }

    public string Content { get; } = TestHome.NewFolder();

    public WebHost Web { get; }

    public string Url(string path) => Web.BaseUrl + path;

    /// <summary>Serves a file under folder/ and gives its manifest entry, relative to the folder.</summary>
    public ManifestFile Publish(string folder, string path, string text, bool overwrite = true)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var fullPath = Path.Combine(Content, folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, bytes);
        return new ManifestFile { Path = path, Size = bytes.Length, Hash = TestHome.Sha256(bytes), Overwrite = overwrite };
    }

    /// <summary>Serves a zip of the given entries as a clean game release.</summary>
    public BaseGameRelease PublishZip(string name, params (string Path, string Text)[] entries)
    {
        using (var zip = ZipFile.Open(Path.Combine(Content, name), ZipArchiveMode.Create))
        {
            foreach (var (path, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(text);
            }
        }
        var bytes = File.ReadAllBytes(Path.Combine(Content, name));
        return new BaseGameRelease { Name = name, Url = Url(name), Size = bytes.Length, Hash = TestHome.Sha256(bytes) };
    }

    public void Dispose() => Web.Dispose();
}

[CollectionDefinition("stand-ins")]
public class StandInCollection : ICollectionFixture<StandIns>;
