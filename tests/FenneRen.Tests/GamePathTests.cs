using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BelbeFen;
using FenneRen.Middleware;
using FenneRen.Middleware.Protocol;
using Xunit;

namespace FenneRen.Tests;

/// <summary>
/// The backend stand-in, started once for the game-path tests, and the calls that bring a test's own
/// account behind the gate: register, sign in, mark paid (the test-only route), start_game.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();
    public string Url { get; }

    public BackendFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = typeof(BackendFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackendDll").Value!;
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        for (var i = 0; i < 300 && !Answers(); i++)
            Thread.Sleep(100);
    }

    private bool Answers()
    {
        try { return _http.GetAsync(Url + "/api/launcher/version").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public async Task<JsonElement> PostAsync(string path, string body)
    {
        var reply = await _http.PostAsync(Url + path, new StringContent(body, Encoding.UTF8, "application/json"));
        using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
        Assert.True(doc.RootElement.GetProperty("ok").GetBoolean(), doc.RootElement.ToString());
        return doc.RootElement.GetProperty("data").Clone();
    }

    /// <summary>A new account (password "password1") marked paid through the test-only route; its email.</summary>
    internal async Task<string> PaidAccountAsync()
    {
        var email = Guid.NewGuid().ToString("N") + "@test.invalid";
        var code = (await PostAsync("/api/auth/send_code", JsonSerializer.Serialize(new { email }))).GetProperty("dev_code").GetString();
        await PostAsync("/api/auth/register", JsonSerializer.Serialize(new { email, password = "password1", code }));
        await PostAsync($"/__test/accounts/{email}/plan", "{\"plan_code\":\"pro\",\"source_type\":\"subscription\",\"days\":30}");
        return email;
    }

    /// <summary>A new paid account's start_game reply for the game.</summary>
    internal async Task<LauncherStartGameInfo> StartGameAsync(int gameId)
    {
        var email = await PaidAccountAsync();
        var token = (await PostAsync("/api/launcher/login", NativeMethods.BuildLauncherLoginRequest(email, "password1", "hw1", "test")))
            .GetProperty("session_token").GetString()!;
        var started = await PostAsync("/api/launcher/start_game", NativeMethods.BuildLauncherStartGameRequest(token, "hw1", gameId));
        return JsonSerializer.Deserialize<LauncherStartGameInfo>(started.GetProperty("game").GetRawText())!;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _http.Dispose();
    }
}

public sealed class GamePathTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private const int StandinGame = 3;

    private Task<PreparedGamePackage> PrepareAsync(LauncherStartGameInfo game, List<string> status)
        => GamePackageService.EnsureReadyAsync(game, backend.Url, status.Add, CancellationToken.None, null, false);

    [Fact]
    public async Task The_stand_in_game_is_installed_started_handshaken_gets_an_effect_and_is_stopped()
    {
        var prepared = await new LauncherRuntimeService().PrepareGamePackageAsync(
            await backend.StartGameAsync(StandinGame), new Progress<PackageProgressUpdate>(), CancellationToken.None);
        Assert.Equal("native", prepared.Config.Type);

        // The session as InitGameSession opens it: session file, dispatcher and pipe server.
        var secret = NativeMethods.GenerateSessionSecret();
        var pipeName = $"fenneren_{StandinGame}_{Guid.NewGuid():N}";
        var journal = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "interact_game_session.tmp"),
            JsonSerializer.Serialize(new { pipe_name = pipeName, secret, account_hash = "scope" }), Encoding.UTF8);
        using var dispatcher = new MessageDispatcher(secret, "scope", ex => throw ex, journal);
        using var server = new PipeServer(pipeName, secret, dispatcher);
        var executed = new TaskCompletionSource<string>();
        dispatcher.ExecutionReported += (id, state, _) => executed.TrySetResult(id + ":" + state);
        server.Start();

        var stopped = false;
        var launcher = new GameLauncher(prepared.Config, StandinGame, _ => { }, () => stopped = true, prepared.Files, prepared.ContentRoot);
        try
        {
            Assert.True(await launcher.LaunchAsync());
            await MiddlewareTests.Until(() => dispatcher.SessionCount == 1);
            await dispatcher.BroadcastAsync(EventName.PresetEffect, new() { ["event_id"] = "fx-1", ["effect_id"] = "shake" });
            Assert.Same(executed.Task, await Task.WhenAny(executed.Task, Task.Delay(10_000)));
            Assert.Equal("fx-1:executed", executed.Task.Result);
            Assert.Contains("Event preset_effect fx-1", File.ReadAllText(Path.Combine(prepared.ContentRoot!, "standin_game.log")));
        }
        finally
        {
            launcher.Dispose();
            Directory.Delete(journal, true);
        }
        Assert.True(stopped);
        await MiddlewareTests.Until(() => launcher.NativeProcessExited);
    }

    [Fact]
    public async Task A_package_with_a_wrong_hash_or_key_is_refused_and_not_kept()
    {
        var game = await backend.StartGameAsync(StandinGame);
        var installed = Path.Combine(GamePackageService.PackagesRoot, game.Slug, game.PackageVersion, "game.bgpkg");
        await Assert.ThrowsAsync<InvalidDataException>(() => PrepareAsync(game with { PackageSha256 = new string('0', 64) }, []));
        await Assert.ThrowsAsync<InvalidDataException>(() => PrepareAsync(game with { PackageKey = Convert.ToBase64String(new byte[32]) }, []));
        Assert.False(File.Exists(installed));
    }

    [Fact]
    public async Task An_installed_package_of_the_same_version_is_not_downloaded_again()
    {
        var game = await backend.StartGameAsync(StandinGame);
        var installed = Path.Combine(GamePackageService.PackagesRoot, game.Slug);
        if (Directory.Exists(installed))
            Directory.Delete(installed, true);
        var status = new List<string>();
        await PrepareAsync(game, status);
        Assert.Contains(status, s => s.Contains("Downloading"));
        status.Clear();
        // The address answers nothing: the installed package must be used as it is.
        var again = await PrepareAsync(game with { PackageUrl = "http://127.0.0.1:9/game.bgpkg" }, status);
        Assert.DoesNotContain(status, s => s.Contains("Downloading"));
        Assert.True(File.Exists(Path.Combine(again.ContentRoot!, "StandinGame.exe")));
    }
}
