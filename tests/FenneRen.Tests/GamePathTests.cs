using System.Reflection;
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
    private readonly StandIn _standIn;
    public string Url => _standIn.Url;

    public BackendFixture() : this(null) { }

    /// <summary>The stand-in with another data folder (--data) when one is given.</summary>
    internal BackendFixture(string? data) => _standIn = Task.Run(() => StandIn.BackendAsync(data)).GetAwaiter().GetResult();

    public async Task<JsonElement> PostAsync(string path, string body)
    {
        using var doc = JsonDocument.Parse(await _standIn.PostAsync(path, body));
        Assert.True(doc.RootElement.GetProperty("ok").GetBoolean(), doc.RootElement.ToString());
        return doc.RootElement.GetProperty("data").Clone();
    }

    /// <summary>A new account's e-mail (password "password1"), marked paid through the test-only route when asked.</summary>
    internal async Task<string> NewAccountAsync(bool paid)
    {
        var email = Guid.NewGuid().ToString("N") + "@test.invalid";
        var code = (await PostAsync("/api/auth/send_code", JsonSerializer.Serialize(new { email }))).GetProperty("dev_code").GetString();
        await PostAsync("/api/auth/register", JsonSerializer.Serialize(new { email, password = "password1", code }));
        if (paid)
            await PostAsync($"/__test/accounts/{email}/plan", "{\"plan_code\":\"pro\",\"source_type\":\"subscription\",\"days\":30}");
        return email;
    }

    internal LauncherAccountService NewAccountService() => new(new GameConfig(0, "Test", Url));

    /// <summary>A new account signed in through the launcher's account service on this machine's hwid.</summary>
    internal async Task<(LauncherAccountService Service, string Hwid)> SignInAsync(bool paid)
    {
        var email = await NewAccountAsync(paid);
        var service = NewAccountService();
        var hwid = new LauncherRuntimeService().GetHwid();
        Assert.NotNull((await service.LoginAsync(email, "password1", hwid)).Data);
        return (service, hwid);
    }

    /// <summary>A new paid account's start_game reply for the game.</summary>
    internal async Task<LauncherStartGameInfo> StartGameAsync(int gameId)
    {
        var (service, hwid) = await SignInAsync(paid: true);
        return (await service.StartGameAsync(gameId, hwid)).Data!.Game;
    }

    public void Dispose() => _standIn.Dispose();
}

[Collection("Windows")]
public sealed class GamePathTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private const int StandinGame = 3;
    private const int ServerGame = 4;

    private Task<PreparedGamePackage> PrepareAsync(LauncherStartGameInfo game, List<string> status)
        => GamePackageService.EnsureReadyAsync(game, backend.Url, status.Add, CancellationToken.None, null, false);

    private static object? Field(object target, string name) =>
        typeof(LauncherForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    private static object? Call(LauncherForm form, string name, params object?[] args) =>
        form.Invoke(new Func<object?>(() => typeof(LauncherForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(form, args)));

    [Fact]
    public async Task A_game_started_from_the_library_is_installed_handshaken_gets_an_effect_and_stops_on_Back_to_Games()
    {
        var email = await backend.NewAccountAsync(paid: true);
        var service = backend.NewAccountService();
        LauncherForm? form = null;
        var shown = new ManualResetEventSlim();
        StartModesTests.UiJobs.Add(() =>
        {
            form = new LauncherForm();
            // The window's account service on the backend stand-in; the library's selection and the saved LIVE target.
            typeof(LauncherForm).GetField("_accountService", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, service);
            typeof(LauncherForm).GetField("_selectedGameId", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, StandinGame);
            typeof(LauncherForm).GetMethod("SaveConfig", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, ["address", "@standin"]);
            form.Show();
            shown.Set();
            System.Windows.Forms.Application.Run(form);
        });
        Assert.True(shown.Wait(30000));
        // Signed in once the window uses this service, so no call the window began before holds the session.
        Assert.NotNull((await service.LoginAsync(email, "password1", new LauncherRuntimeService().GetHwid())).Data);
        try
        {
            var start = (Task)Call(form!, "StartCurrentGameFromLibraryAsync")!;
            await MiddlewareTests.Until(() => start.IsCompleted);
            var launcher = (GameLauncher)Field(form!, "_gameLauncher")!;
            var dispatcher = (MessageDispatcher)Field(form!, "_dispatcher")!;
            await MiddlewareTests.Until(() => dispatcher.SessionCount == 1);
            var executed = new TaskCompletionSource<string>();
            dispatcher.ExecutionReported += (id, state, _) => executed.TrySetResult(id + ":" + state);
            await dispatcher.BroadcastAsync(EventName.PresetEffect, new() { ["event_id"] = "fx-1", ["effect_id"] = "shake" });
            Assert.Same(executed.Task, await Task.WhenAny(executed.Task, Task.Delay(10_000)));
            Assert.Equal("fx-1:executed", await executed.Task);

            Call(form!, "StopRunAndReturnToLibrary");
            Assert.Null(Field(form!, "_gameLauncher"));
            await MiddlewareTests.Until(() => launcher.NativeProcessExited);
        }
        finally
        {
            form!.BeginInvoke(new Action(form.Close));
        }
    }

    [Fact]
    public async Task A_server_games_connect_notice_turns_to_its_ready_part_once_the_game_opens_its_port()
    {
        var email = await backend.NewAccountAsync(paid: true);
        var service = backend.NewAccountService();
        LauncherForm? form = null;
        var shown = new ManualResetEventSlim();
        StartModesTests.UiJobs.Add(() =>
        {
            form = new LauncherForm();
            typeof(LauncherForm).GetField("_accountService", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, service);
            typeof(LauncherForm).GetField("_selectedGameId", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, ServerGame);
            typeof(LauncherForm).GetMethod("SaveConfig", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, ["address", "@standin"]);
            form.Show();
            shown.Set();
            System.Windows.Forms.Application.Run(form);
        });
        Assert.True(shown.Wait(30000));
        Assert.NotNull((await service.LoginAsync(email, "password1", new LauncherRuntimeService().GetHwid())).Data);
        try
        {
            var start = (Task)Call(form!, "StartCurrentGameFromLibraryAsync")!;
            await MiddlewareTests.Until(() => start.IsCompleted);
            var launcher = (GameLauncher)Field(form!, "_gameLauncher")!;
            // The notice the package's launch_config.json titles shows its steps and Close button, no longer its waiting text.
            var texts = (List<string>)form!.Invoke(new Func<List<string>>(() =>
            {
                static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) =>
                    c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(child => All(child).Prepend(child));
                var notice = form.OwnedForms.Single(f => f.Text == ((LaunchConfig)Field(form, "_activeLaunchCfg")!).ConnectTitle);
                return All(notice).Where(c => c.Visible).Select(c => c.Text).ToList();
            }));
            Assert.Contains("Close window", texts);
            Assert.DoesNotContain("Starting server...", texts);

            Call(form!, "StopRunAndReturnToLibrary");
            await MiddlewareTests.Until(() => launcher.NativeProcessExited);
        }
        finally
        {
            form!.BeginInvoke(new Action(form.Close));
        }
    }

    [Fact]
    public async Task An_unpaid_account_is_refused_before_any_download()
    {
        var (service, hwid) = await backend.SignInAsync(paid: false);
        Assert.False((await service.AuthorizePlayAsync(hwid)).Data!.Allowed);
        var (launch, error) = await service.StartGameAsync(StandinGame, hwid);
        Assert.Null(launch);
        Assert.Contains("Pro is required", error);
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
