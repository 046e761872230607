using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using BelbeFen;
using FenneRen.Middleware.Protocol;
using Xunit;
using static FenneRen.Tests.Reach;

namespace FenneRen.Tests;

/// <summary>
/// The launcher's live path as the form joins it: a handle saved as the sidebar's "Set LIVE account"
/// saves it, the room checked and connected through the backend stand-in, an event fed to the live
/// stand-in, and the game-side pipe client of the form's own game session reading it.
/// </summary>
[Collection("Windows")]
public class LivePathTests
{
    const string Room = "7300000000000000002";

    [Fact]
    public async Task A_paid_account_connects_and_a_fed_gift_reaches_the_game_by_the_socket_then_by_the_relay()
    {
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "live-path-" + Guid.NewGuid().ToString("N"))).FullName;
        var liveFile = Path.Combine(data, "live.json");
        File.WriteAllText(Path.Combine(data, "games.json"), "[]");
        // The started game's package: its effects and its mapping, which turns a Rose into speed_up.
        File.WriteAllText(Path.Combine(data, "gift_effects.json"), "{\"effects\":[{\"id\":\"speed_up\",\"label\":\"Speed up\"}]}");
        File.WriteAllText(Path.Combine(data, "gift_effect_mapping.json"),
            "{\"presets\":[{\"id\":\"rose\",\"event_type\":\"gift\",\"event_config\":{\"gift_name\":\"Rose\"},\"effect_id\":\"speed_up\"}]}");
        using var live = await StandIn.StartAsync("LiveDll", $"--rooms \"{liveFile}\"");
        void Live(bool socket) => File.WriteAllText(liveFile, JsonSerializer.Serialize(new
        {
            provider = "local", ws_url = socket ? live.Ws + "/webcast" : "", relay_ws_base = live.Ws + "/relay", rooms = new { livepath = Room },
        }));
        Live(socket: true);
        using var backend = new BackendFixture(data);
        var (form, exit) = await OpenFormAsync(backend, paid: true);
        try
        {
            // The game session of a started run, as the game start opens it; the game reads the session file.
            var (secret, pipeName) = await OnUi(form, () =>
            {
                Call(form, "StartNewRun", [0]);
                Set(form, "_activeLaunchCfg", new LaunchConfig { Type = "native", PresetEffectsForGifts = true });
                Set(form, "_activePackageRoot", data);
                Call(form, "InitGameSession", [3]);
                Set(form, "_workspaceGameReady", true);
                using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "interact_game_session.tmp")));
                return (session.RootElement.GetProperty("secret").GetString()!, session.RootElement.GetProperty("pipe_name").GetString()!);
            });
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await Task.Run(() => pipe.Connect(10000));
            await MiddlewareTests.WriteFrame(pipe, JsonSerializer.Serialize(new { type = "handshake", game_id = 3, secret, version = "1.1", connection_kind = "Test" }));
            Assert.Contains("\"true\"", await MiddlewareTests.ReadFrame(pipe));

            await OnUi(form, () => Call(form, "SaveTikTokTargetFromPrompt", ["@LivePath", null, null]));
            await MiddlewareTests.Until(() => OnUi(form, () => Get(form, "_socketMonitor") is TikTokSocketMonitor { IsConnected: true }).Result);
            await live.PostAsync("/event", """{"handle":"livepath","type":"gift","gift_id":5655,"gift_name":"Rose","count":3,"user":{"id":"42","name":"Bo","unique_id":"bo"}}""");
            // The gift presets run first: the game gets the mapped effect, then the gift.
            Assert.Equal("speed_up", (await ReadEventAsync(pipe, secret, "preset_effect", _ => true)).GetProperty("effect_id").GetString());
            var gift = await ReadGiftAsync(pipe, secret, "42");
            Assert.Equal(("Rose", 3), (gift.GetProperty("gift_name").GetString(), gift.GetProperty("repeat_count").GetInt32()));
            Assert.Contains("Bo sent Rose x3", await OnUi(form, () => ((Control)Get(form, "_rtbMonitorLog")!).Text));

            // Without a LIVE service to sign for, the direct socket fails and the relay takes the room.
            Live(socket: false);
            await MiddlewareTests.Until(() =>
            {
                if (OnUi(form, () => Get(form, "_relayMonitor") is TikTokRelayMonitor { IsConnected: true }).Result) return true;
                CallOnUiAsync(form, "ReconnectRoomAsync").Wait();
                return false;
            });
            await live.PostAsync("/event", """{"handle":"livepath","type":"gift","gift_id":5655,"gift_name":"Rose","count":2,"user":{"id":"43","name":"Al","unique_id":"al"}}""");
            gift = await ReadGiftAsync(pipe, secret, "43");
            Assert.Equal(("Rose", 2), (gift.GetProperty("gift_name").GetString(), gift.GetProperty("repeat_count").GetInt32()));

            // The quick-gift simulator feeds the same path without a live room event.
            var simulated = CallOnUiAsync(form, "SimulateQuickGiftAsync", "Rose", 1);
            gift = await ReadGiftAsync(pipe, secret, "simulator:quick");
            Assert.Equal(("Rose", "true"), (gift.GetProperty("gift_name").GetString(), gift.GetProperty("simulation").GetString()));
            await simulated;
        }
        finally
        {
            await exit();
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public async Task An_unpaid_account_is_refused_LIVE_and_the_room_card_asks_for_Pro()
    {
        using var backend = new BackendFixture();
        var (form, exit) = await OpenFormAsync(backend, paid: false);
        try
        {
            var card = await OnUi(form, () =>
            {
                Call(form, "SaveTikTokTargetFromPrompt", ["@alice", null, null]);
                return (Get(form, "_roomCts"), ((Control)Get(form, "_roomCard")!).Text);
            });
            Assert.Null(card.Item1);
            Assert.Contains("Subscribe to Pro", card.Text);
            var account = (LauncherAccountService)Get(form, "_accountService")!;
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => account.ResolveLiveRoomAsync("alice", new LauncherRuntimeService().GetHwid(), default));
            Assert.Equal("Pro membership required", refused.Message);
        }
        finally { await exit(); }
    }

    /// <summary>
    /// The window on the tests' UI thread, pointed at the backend stand-in and signed in to a new
    /// account (paid through the stand-in's test-only route when asked), its library loaded.
    /// </summary>
    static async Task<(LauncherForm Form, Func<Task> Exit)> OpenFormAsync(BackendFixture backend, bool paid)
    {
        var email = await backend.NewAccountAsync(paid);
        LauncherForm? form = null;
        var ended = new ManualResetEventSlim();
        var ready = new TaskCompletionSource<bool>();
        StartModesTests.UiJobs.Add(() =>
        {
            form = new LauncherForm();
            Set(form, "_accountService", new LauncherAccountService(new GameConfig(0, "Test", backend.Url)));
            _ = form.Handle;
            ready.SetResult(true);
            Application.Run(form);
            ended.Set();
        });
        await ready.Task;
        var account = (LauncherAccountService)Get(form!, "_accountService")!;
        Assert.NotNull((await account.LoginAsync(email, "password1", new LauncherRuntimeService().GetHwid())).Data);
        await CallOnUiAsync(form!, "RefreshAccountLibraryAsync", true);
        return (form!, async () =>
        {
            await OnUi(form!, () =>
            {
                Call(form!, "EndSidebarRoom", []);
                Call(form!, "StopCurrentRun", [true, false, true]);
                account.ClearSession();
                return 0;
            });
            Assert.True(StartModesTests.CloseWindows(ended), "the window did not close");
        });
    }

    /// <summary>Reads the pipe up to the wanted signed event (a gift: of the viewer), acknowledging each event.</summary>
    static Task<JsonElement> ReadGiftAsync(Stream pipe, string secret, string userId)
        => ReadEventAsync(pipe, secret, "gift", data => data.GetProperty("user_id").ToString() == userId);

    static async Task<JsonElement> ReadEventAsync(Stream pipe, string secret, string name, Func<JsonElement, bool> wanted)
    {
        while (true)
        {
            using var frame = JsonDocument.Parse((await MiddlewareTests.ReadFrame(pipe))!);
            var root = frame.RootElement;
            if (root.GetProperty("type").GetString() != "event") continue;
            await MiddlewareTests.WriteFrame(pipe, JsonSerializer.Serialize(new { type = "event_received", event_id = root.GetProperty("event_id").GetString() }));
            var data = root.GetProperty("data");
            if (root.GetProperty("event").GetString() != name || !wanted(data)) continue;
            Assert.Equal(OutboundMessage.ComputeHmac(secret, name, root.GetProperty("ts").GetInt64()), root.GetProperty("sig").GetString());
            return data.Clone();
        }
    }

    static Task<T> OnUi<T>(Control form, Func<T> work) => Task.Run(() => (T)form.Invoke(work));

    static Task CallOnUiAsync(Control form, string name, params object?[] args) => OnUi(form, () => (Task)Call(form, name, args)!).Unwrap();
}
