/*
 * Checks that SettingsService round-trips LauncherSettings through its JSON file and recovers from
 * bad files. Also checks ManifestSignature.Verify with a P-256 key generated for the test, so no
 * key is stored in the tests.
 */
using System.Security.Cryptography;
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_and_an_unreadable_file_loads_as_defaults()
    {
        var service = new SettingsService();
        // The file that Save writes, which lies under the temp HOME. The test overwrites it to
        // feed bad input to Load.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVo", "settings.json");
        Assert.True(service.Save(new LauncherSettings
        {
            GtaDirectory = "/games/gta",
            PlayerName = "Tommy_Vercetti",
            ClientMode = ClientMode.OpenMp,
            DisabledPackages = ["SilentPatch"],
            KnownPackages = [new ModPackage { Folder = "HudFix" }],
            ManifestUrlOverride = "http://127.0.0.1:8080/manifest.json"
        }));

        var loaded = service.Load();
        Assert.Equal("/games/gta", loaded.GtaDirectory);
        Assert.Equal("Tommy_Vercetti", loaded.PlayerName);
        Assert.Equal(ClientMode.OpenMp, loaded.ClientMode);
        Assert.Equal(["SilentPatch"], loaded.DisabledPackages);
        // Known packages load back keyed by their Folder.
        Assert.Equal("HudFix", Assert.Single(loaded.KnownPackages).Key);
        Assert.Equal("http://127.0.0.1:8080/manifest.json", loaded.ManifestUrlOverride);

        // Lists given as explicit nulls must load as empty, not as null.
        File.WriteAllText(path, """{ "RecentPlayerNames": null, "DisabledPackages": null }""");
        Assert.Empty(service.Load().RecentPlayerNames);
        Assert.Empty(service.Load().DisabledPackages);

        // Unparsable JSON gives default settings instead of an exception.
        File.WriteAllText(path, "{ not json");
        var defaults = service.Load();
        Assert.Equal(string.Empty, defaults.GtaDirectory);
        Assert.Equal(ClientMode.Auto, defaults.ClientMode);
    }

    [Fact]
    public void ManifestSignature_accepts_its_signature_and_refuses_changed_bytes()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var data = """{"files":[]}"""u8.ToArray();
        // The signature is DER-encoded over the exact bytes, and Verify receives the public key as
        // base64 SubjectPublicKeyInfo.
        var signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        // A trailing newline on the signature is accepted. One flipped data bit, or a signature
        // that is not base64, gives false rather than an exception.
        Assert.True(ManifestSignature.Verify(data, signature + "\n", publicKey));
        data[0] ^= 1;
        Assert.False(ManifestSignature.Verify(data, signature, publicKey));
        Assert.False(ManifestSignature.Verify(data, "not base64!", publicKey));
    }
}
