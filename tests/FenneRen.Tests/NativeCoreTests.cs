using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

/// <summary>The native core liblauncher_core.so, through the NativeMethods wrappers the launcher calls.</summary>
public class NativeCoreTests
{
    static string TempPath(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);

    [Fact]
    public void Saved_session_opens_only_with_the_hwid_it_was_saved_with()
    {
        var path = TempPath(".bin");
        var hwid = NativeMethods.GetHwid();
        const string json = "{\"session_token\":\"tok\",\"expires_at\":\"2030-01-01T00:00:00Z\"}";
        try
        {
            Assert.Equal(0, NativeMethods.EncryptSave(path, json, hwid));
            Assert.DoesNotContain("tok", File.ReadAllText(path));
            Assert.Equal(json, NativeMethods.DecryptLoad(path, hwid));
            Assert.Null(NativeMethods.DecryptLoad(path, hwid + "-other"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Requests_are_built_and_replies_decoded_and_validated()
    {
        using (var body = JsonDocument.Parse(NativeMethods.BuildLauncherStartGameRequest("tok", "hw", 7)))
            Assert.Equal(("tok", "hw", 7), (body.RootElement.GetProperty("session_token").GetString(),
                body.RootElement.GetProperty("hwid").GetString(), body.RootElement.GetProperty("game_id").GetInt32()));
        Assert.Equal("/api/launcher/gift-mapping?hwid=a%20b&game_slug=demo", NativeMethods.BuildLauncherGiftMappingPath("a b", "demo"));

        const string game = "{\"id\":7,\"slug\":\"demo\",\"package_url\":\"https://cdn/demo.bgpkg\",\"package_version\":\"1.0.0\","
            + "\"package_sha256\":\"c8bbd795e532c6e3181e11d82da7c970e9bffe2193a874ec5296099f2e2d92b6\","
            + "\"package_key\":\"AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=\",\"package_entry\":\"index.html\"}";
        using var good = JsonDocument.Parse(NativeMethods.DecodeLauncherApiResponse("{\"ok\":true,\"data\":{\"launch_token\":\"lt\",\"game\":" + game + "}}"));
        Assert.True(good.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(0, NativeMethods.ValidateLauncherStartGameData(good.RootElement.GetProperty("data").GetRawText()));
        Assert.Equal(-7, NativeMethods.ValidateLauncherStartGameData("{\"game\":" + game.Replace("c8bb", "zz") + "}"));
        Assert.Equal(-11, NativeMethods.ValidateLauncherStartGameData("{\"game\":{\"id\":7,\"runtime_type\":\"external\"}}"));

        using var refused = JsonDocument.Parse(NativeMethods.DecodeLauncherApiResponse("{\"ok\":false,\"error\":\"denied\"}"));
        Assert.Equal("denied", refused.RootElement.GetProperty("error").GetString());
        using var bad = JsonDocument.Parse(NativeMethods.DecodeLauncherApiResponse("<html>502</html>"));
        Assert.False(bad.RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Update_is_optional_when_older_none_when_equal_and_forced_below_minimum()
    {
        const string data = "{\"latest\":\"1.2.0\",\"min_version\":\"1.1.0\",\"download_url\":\"/d.zip\"}";
        Assert.Equal(0, NativeMethods.ValidateLauncherVersionData(data));
        Assert.Equal(1, NativeMethods.ClassifyLauncherUpdate("1.1.5", data));
        Assert.Equal(0, NativeMethods.ClassifyLauncherUpdate("1.2.0", data));
        Assert.Equal(2, NativeMethods.ClassifyLauncherUpdate("1.0.9", data));
        Assert.True(NativeMethods.ClassifyLauncherUpdate("1.0.0", "{\"min_version\":\"1.0\"}") < 0);
    }

    // A package in the format documented at the top of launcher_core.c: slug "demo", version "1.0.0",
    // entry "index.html" ("<h1>demo</h1>") and "js/app.js", key bytes 0..31.
    const string Package = "QkdQS0cwMDFe3TtD9BbPfJUd8tXwztfRFYKvh3eFZelgeJU0HhhF2qeKn3gLF4iCmC7ZB2J9QEJDrSquL9zlo8TZO7A3YWNMrCYVTZXMsYfP2FxS"
        + "RR7riffQe7IGO5XpRLQxdfebNY67BaKG/MKClWB+TY8T1J9csZl38WJpYbk9H5wD7fsRi7oOHR1HJlCAugkOGBf/ytxYPe31M5D+";
    const string Key = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=";

    [Fact]
    public void Package_opens_with_its_hash_and_key_and_is_refused_otherwise()
    {
        var path = TempPath(".bgpkg");
        var dir = TempPath("-game");
        File.WriteAllBytes(path, Convert.FromBase64String(Package));
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        try
        {
            Assert.Equal(0, NativeMethods.ValidateBgpkg(path, Key, hash, "index.html", "demo", "1.0.0"));
            using (var files = JsonDocument.Parse(NativeMethods.DecryptBgpkgFiles(path, Key, hash, "index.html", "demo", "1.0.0")))
                Assert.Equal("<h1>demo</h1>", Encoding.UTF8.GetString(Convert.FromBase64String(
                    files.RootElement.GetProperty("files").GetProperty("index.html").GetString()!)));
            using (var extracted = JsonDocument.Parse(NativeMethods.ExtractBgpkgToDirectory(path, Key, hash, "index.html", "demo", "1.0.0", dir)))
                Assert.True(extracted.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("run();", File.ReadAllText(Path.Combine(dir, "js", "app.js")));

            Assert.Equal(-2, NativeMethods.ValidateBgpkg(path, Key, new string('0', 64), "index.html", "demo", "1.0.0"));
            Assert.Equal(-5, NativeMethods.ValidateBgpkg(path, Convert.ToBase64String(new byte[32]), hash, "index.html", "demo", "1.0.0"));
            using var refused = JsonDocument.Parse(NativeMethods.DecryptBgpkgFiles(path, Key, hash, "index.html", "other", "1.0.0"));
            Assert.False(refused.RootElement.GetProperty("ok").GetBoolean());
        }
        finally
        {
            File.Delete(path);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
