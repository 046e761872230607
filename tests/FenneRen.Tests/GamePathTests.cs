using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using BelbeFen;
using FenneRen.Middleware;
using FenneRen.Middleware.Protocol;
using Xunit;
using static FenneRen.Tests.Reach;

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
    private const int StandinArena = 1, StandinRobloxPlace = 2, StandinGame = 3, ServerGame = 4;

    private Task<PreparedGamePackage> PrepareAsync(LauncherStartGameInfo game, List<string> status)
        => GamePackageService.EnsureReadyAsync(game, backend.Url, status.Add, CancellationToken.None, null, false);

    /// <summary>The shown and enabled button of an open window that reads text, found on the UI thread.</summary>
    private static Button? Find(Control ui, string text) => (Button?)ui.Invoke(new Func<Button?>(() =>
        Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible && b.Enabled)));

    /// <summary>Clicks that button once there is one (without waiting for what the click opens).</summary>
    private static async Task ClickAsync(Control ui, string text)
    {
        Button? button = null;
        await MiddlewareTests.Until(() => (button = Find(ui, text)) != null);
        ui.BeginInvoke(new Action(button!.PerformClick));
    }

    /// <summary>
    /// The window, started with a new paid account's saved session, the game's card chosen in the library, then
    /// the hero's Setup &amp; Play and the workspace's steps up to its Start Game pressed; closed signals its end.
    /// </summary>
    private async Task<LauncherForm> StartFromLibraryAsync(int gameId, ManualResetEventSlim closed)
    {
        var service = backend.NewAccountService();
        Assert.NotNull((await service.LoginAsync(await backend.NewAccountAsync(paid: true), "password1", new LauncherRuntimeService().GetHwid())).Data);
        LauncherForm? form = null;
        var shown = new ManualResetEventSlim();
        StartModesTests.UiJobs.Add(() =>
        {
            form = new LauncherForm();
            // The window's account service on the backend stand-in; the saved LIVE target.
            Set(form, "_accountService", service);
            Call(form, "SaveConfig", "address", "@standin");
            form.Show();
            shown.Set();
            Application.Run(form);
            service.ClearSession();
            closed.Set();
        });
        try
        {
            Assert.True(shown.Wait(30000));
            Control? card = null;
            await MiddlewareTests.Until(() => (card = (Control?)form!.Invoke(new Func<Control?>(() =>
                ((Control)Get(form, "_libraryGrid")!).Controls.Cast<Control>().FirstOrDefault(c => c.Tag is int id && id == gameId)))) != null);
            form!.Invoke(new Action(() => Call(card!, "OnClick", EventArgs.Empty)));
            foreach (var button in new[] { "▶ Setup && Play", "Next", "Next: Start Game", "▶ Start Game" })
                await ClickAsync(form, button);
            return form;
        }
        catch
        {
            StartModesTests.CloseWindows(closed);
            throw;
        }
    }

    [Fact]
    public async Task A_game_started_from_the_library_is_installed_handshaken_gets_an_effect_and_stops_on_Back_to_Games()
    {
        var closed = new ManualResetEventSlim();
        var form = await StartFromLibraryAsync(StandinGame, closed);
        try
        {
            // The package installed and the stand-in game started from it, connected to the session's pipe.
            MessageDispatcher? dispatcher = null;
            await MiddlewareTests.Until(() => (dispatcher = (MessageDispatcher?)Get(form, "_dispatcher"))?.SessionCount == 1);
            var launcher = (GameLauncher)Get(form, "_gameLauncher")!;
            var executed = new TaskCompletionSource<string>();
            dispatcher!.ExecutionReported += (id, state, _) => executed.TrySetResult(id + ":" + state);
            await dispatcher.BroadcastAsync(EventName.PresetEffect, new() { ["event_id"] = "fx-1", ["effect_id"] = "shake" });
            Assert.Same(executed.Task, await Task.WhenAny(executed.Task, Task.Delay(10_000)));
            Assert.Equal("fx-1:executed", await executed.Task);

            // Gift tools asked for while the workspace stands show its live view, the monitor.
            await (Task)form.Invoke(new Func<object?>(() => Call(form, "OpenSelectedGameGiftToolsAsync")))!;
            Assert.True((bool)form.Invoke(new Func<object?>(() => ((Control)Get(form, "_pnlMonitor")!).Visible))!);

            await ClickAsync(form, "← Back to Games");
            await ClickAsync(form, "Stop Game");
            await MiddlewareTests.Until(() => Get(form, "_gameLauncher") == null);
            await MiddlewareTests.Until(() => launcher.NativeProcessExited);
            // Back in the library, without the workspace, so Setup & Play builds the next one.
            await MiddlewareTests.Until(() => Get(form, "_gameWorkspace") == null);
        }
        finally
        {
            Assert.True(StartModesTests.CloseWindows(closed), "the window did not close");
        }
    }

    [Fact]
    public async Task A_web_game_started_from_the_library_is_served_on_its_web_port_with_the_session_file_written_for_the_bridge()
    {
        var closed = new ManualResetEventSlim();
        var form = await StartFromLibraryAsync(StandinArena, closed);
        try
        {
            await MiddlewareTests.Until(() => (bool)Get(form, "_workspaceGameReady")!);
            using var http = new HttpClient();
            Assert.Contains("/events", await http.GetStringAsync($"http://127.0.0.1:{((LaunchConfig)Get(form, "_activeLaunchCfg")!).WebPort}/"));

            // What the bridge reads, and the pipe and handshake it names.
            using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "interact_game_session.tmp")));
            Assert.NotEmpty(session.RootElement.GetProperty("account_hash").GetString());
            using var pipe = new NamedPipeClientStream(".", session.RootElement.GetProperty("pipe_name").GetString()!, PipeDirection.InOut, PipeOptions.Asynchronous);
            await Task.Run(() => pipe.Connect(10000));
            await MiddlewareTests.WriteFrame(pipe, JsonSerializer.Serialize(new { type = "handshake", game_id = StandinArena, secret = session.RootElement.GetProperty("secret").GetString(), version = "1.1", connection_kind = "Bridge" }));
            using var ack = JsonDocument.Parse((await MiddlewareTests.ReadFrame(pipe))!);
            Assert.Equal("true", ack.RootElement.GetProperty("success").GetString());
        }
        finally
        {
            Assert.True(StartModesTests.CloseWindows(closed), "the window did not close");
        }
    }

    [Fact]
    public async Task A_Roblox_game_started_from_the_library_is_connected_by_its_code_through_the_place_and_gets_an_effect()
    {
        var closed = new ManualResetEventSlim();
        var form = await StartFromLibraryAsync(StandinRobloxPlace, closed);
        try
        {
            string? code = null;
            await MiddlewareTests.Until(() => (code = (string?)form.Invoke(new Func<string?>(() =>
                Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Connect to Roblox") is { } dialog ? All(dialog).OfType<TextBox>().Single().Text : null))) != null);
            var place = JsonSerializer.Serialize(new { code });
            await backend.PostAsync("/api/roblox/place/connect", place);
            // The launcher's poll finds the place connected, closes the code and runs the game.
            await MiddlewareTests.Until(() => Find(form, "Stop Game") != null);

            await ClickAsync(form, "Try game effects");
            await ClickAsync(form, "Try effect");
            var effects = "[]";
            for (var i = 0; i < 100 && effects == "[]"; i++, await Task.Delay(100))
                effects = (await backend.PostAsync("/api/roblox/place/connect", place)).GetProperty("effects").ToString();
            Assert.Contains("\"shake\"", effects);
        }
        finally
        {
            Assert.True(StartModesTests.CloseWindows(closed), "the window did not close");
        }
    }

    [Fact]
    public async Task A_server_games_connect_notice_turns_to_its_ready_part_once_the_game_opens_its_port()
    {
        var closed = new ManualResetEventSlim();
        var form = await StartFromLibraryAsync(ServerGame, closed);
        try
        {
            // The notice the package's launch_config.json titles shows its steps and Close button, no longer its waiting text.
            var texts = new List<string>();
            await MiddlewareTests.Until(() => (texts = (List<string>)form.Invoke(new Func<List<string>>(() => form.OwnedForms
                .Where(f => f.Text == ((LaunchConfig?)Get(form, "_activeLaunchCfg"))?.ConnectTitle)
                .SelectMany(All).Where(c => c.Visible).Select(c => c.Text).ToList()))).Contains("Close window"));
            Assert.DoesNotContain("Starting server...", texts);

            var launcher = (GameLauncher)Get(form, "_gameLauncher")!;
            await ClickAsync(form, "← Back to Games");
            await ClickAsync(form, "Stop Game");
            await MiddlewareTests.Until(() => launcher.NativeProcessExited);
        }
        finally
        {
            Assert.True(StartModesTests.CloseWindows(closed), "the window did not close");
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
