/*
 * Drives the launcher form and its gift tools dialog on a UI thread queued through
 * StartModesTests.UiJobs, inside the Windows collection. Open writes a game folder with two
 * effects and two presets. It then builds a LauncherForm, sets its account service, launch config,
 * package root, slug and an empty gift catalogue cache by field name, and blocks until the form is
 * shown, the dialog's state object is found and the sign-in panel is visible. Tests call form
 * methods through OnUi and check the results in files, the backend fixture or a named pipe.
 * Disposing the window clears the session, closes the form and deletes its folder.
 */
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using BelbeFen;
using Xunit;
using static FenneRen.Tests.Reach;

namespace FenneRen.Tests;

/// <summary>
/// The gift tools' form-bound jobs, through the launcher window and its gift tools dialog on the shared UI thread:
/// preset save (local override and cloud, against the backend stand-in), cloud mapping sync, effect tests.
/// </summary>
[Collection("Windows")]
public sealed class GiftToolsFormTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    /// <summary>Runs on the form's thread; a returned task is awaited there too.</summary>
    static async Task<T> OnUi<T>(Control form, Func<object?> job)
    {
        // Invoke runs the job on the form's thread and hands back whatever it returns, whether a
        // task or a plain value.
        var result = form.Invoke(job);
        if (result is Task task)
        {
            // The task must finish within 30 seconds. If WhenAny returns the delay instead, the
            // assertion fails rather than the test hanging.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(30000)));
            // Awaiting the task again rethrows any exception from the form method.
            await task;
            // The result type is only known at run time, so Result is read by reflection; where
            // the task has no such property, the value is null.
            return (T)task.GetType().GetProperty("Result")?.GetValue(task)!;
        }
        return (T)result!;
    }

    /// <summary>
    /// Holds one launcher window for a test: the form, a signal set when its message loop ends, the
    /// dialog's state object and a fresh game folder.
    /// </summary>
    sealed class Window : IDisposable
    {
        internal LauncherForm Form = null!;
        internal readonly ManualResetEventSlim Closed = new();
        internal object State = null!;
        /// <summary>
        /// Each window gets a new folder named by a GUID, so one test's game files are not shared
        /// with another.
        /// </summary>
        internal readonly string Game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gift-form-" + Guid.NewGuid().ToString("N"))).FullName;
        internal string Hwid => (string)Call(Get(Form, "_runtimeService")!, "GetHwid")!;
        internal LauncherAccountService Account => (LauncherAccountService)Get(Form, "_accountService")!;

        public void Dispose()
        {
            // The session is cleared while the form still exists. The window must close before its
            // folder and everything in it can be deleted.
            Account.ClearSession();
            Assert.True(StartModesTests.CloseWindows(Closed), "the window did not close");
            Directory.Delete(Game, true);
        }
    }

    /// <summary>The launcher with a game of two presets active (a new slug unless given), its account service pointed at apiUrl.</summary>
    static Window Open(string apiUrl, bool dialog = true, string? slug = null)
    {
        var window = new Window();
        // Two effects, speed_up and slow_down, for the presets below to point at.
        File.WriteAllText(Path.Combine(window.Game, "gift_effects.json"),
            "{\"effects\":[{\"id\":\"speed_up\",\"label\":\"Speed up\"},{\"id\":\"slow_down\",\"label\":\"Slow down\"}]}");
        // Two presets: rose maps the Rose gift to speed_up, and follow maps follows to slow_down.
        // Tests later check these IDs and their order.
        File.WriteAllText(Path.Combine(window.Game, "gift_effect_mapping.json"),
            "{\"presets\":[{\"id\":\"rose\",\"event_type\":\"gift\",\"event_config\":{\"gift_name\":\"Rose\"},\"effect_id\":\"speed_up\"},"
            + "{\"id\":\"follow\",\"event_type\":\"follow\",\"effect_id\":\"slow_down\"}]}");
        var shown = new ManualResetEventSlim();
        // The form's whole lifetime runs inside this job, from construction to the end of
        // Application.Run.
        StartModesTests.UiJobs.Add(() =>
        {
            var form = window.Form = new LauncherForm();
            // Points the account service at apiUrl, so sign-in and cloud calls go to the chosen
            // server.
            Set(form, "_accountService", new LauncherAccountService(new GameConfig(0, "test", apiUrl)));
            Set(form, "_activeLaunchCfg", new LaunchConfig { Type = "web", WebFolder = "." });
            Set(form, "_activePackageRoot", window.Game);
            // A fresh slug is used unless the test names one, so saved mappings and cloud data of
            // other tests are not picked up.
            Set(form, "_activeGameSlug", slug ?? "gift-form-" + Guid.NewGuid().ToString("N"));
            // The gift catalogue is taken as loaded (it would otherwise be fetched from the network).
            var cache = typeof(LauncherForm).GetField("_giftCatalogCache", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Stores an empty instance of the cache field's own type.
            cache.SetValue(form, Activator.CreateInstance(cache.FieldType));
            form.Show();
            // Signalled before the dialog opens and the message loop starts, so the test thread
            // can go on while the form runs.
            shown.Set();
            if (dialog) Call(form, "ShowGiftMappingDialog", false);
            // Blocks this thread until the form closes; only then is Closed set, which Dispose
            // waits for.
            Application.Run(form);
            window.Closed.Set();
        });
        Assert.True(shown.Wait(30000));
        // Polls up to 300 times at 100 ms, 30 seconds in all, and only when a dialog was asked
        // for.
        for (var i = 0; i < 300 && dialog && window.State == null; i++, Thread.Sleep(100))
            window.Form.Invoke(new Action(() =>
            {
                // The dialog's state is the target of its quick guide's Dismissed handler.
                var guide = ((Form?)Get(window.Form, "_giftMapDlg"))?.Controls.OfType<PresetQuickGuide>().FirstOrDefault();
                // Stays null until the dialog and its guide exist, which keeps the loop polling.
                window.State = guide == null ? null! : ((Delegate)Get(guide, "Dismissed")!).Target!;
            }));
        // The start's session check has found no session and shown the sign-in panel before a test signs in.
        for (var i = 0; i < 300 && !(bool)window.Form.Invoke(new Func<bool>(() => ((Control)Get(window.Form, "_pnlVerify")!).Visible)); i++)
            Thread.Sleep(100);
        return window;
    }

    /// <summary>
    /// Reads each rule's Id from a mapping document's Presets collection, in order.
    /// </summary>
    static List<string> PresetIds(object document) =>
        ((System.Collections.IEnumerable)Get(document, "Presets")!).Cast<object>().Select(rule => (string)Get(rule, "Id")!).ToList();

    [Fact]
    public void Gift_tools_dialog_opens_with_a_card_for_each_preset_of_the_games_mapping()
    {
        using var window = Open(backend.Url);
        // Every preset card has a delete button two levels below it, and the card's Tag holds the
        // preset ID.
        var cards = (string[])window.Form.Invoke(new Func<string[]>(() => ((Form)Get(window.Form, "_giftMapDlg")!).Controls
            .Find("PresetDeleteButton", true).Select(button => (string)button.Parent!.Parent!.Tag!).ToArray()));
        // Cards follow the mapping file's order.
        Assert.Equal(["rose", "follow"], cards);
    }

    [Fact]
    public async Task A_saved_preset_is_read_back_from_the_local_override_the_cloud_and_the_game_folder()
    {
        using var window = Open(backend.Url);
        // A paid account lets the save go to the cloud as well as to the local override.
        var email = await backend.NewAccountAsync(paid: true);
        var (session, error) = await window.Account.LoginAsync(email, "password1", window.Hwid);
        Assert.True(session != null, error);

        var saved = await OnUi<bool>(window.Form, () =>
        {
            ((System.Collections.IList)Get(window.State, "presetRules")!).RemoveAt(1);
            // The follow preset, second in the file, is removed before saving, so all three places
            // must then hold only rose.
            return Call(window.State, "SavePresetRulesAsync", "updated", false);
        });

        Assert.True(saved);
        // Two slots for the method's out-style arguments; the first receives the document that was
        // read.
        var local = new object?[] { null, null };
        Assert.True(await OnUi<bool>(window.Form, () => Call(window.Form, "TryReadPersistedGiftMappingDocument", local)));
        Assert.Equal(["rose"], PresetIds(local[0]!));
        // The cloud slug is read from the form, so the lookup uses the same key as the save.
        var slug = await OnUi<string>(window.Form, () => Call(window.Form, "GetActiveGameCloudSlug"));
        var (cloud, cloudError) = await window.Account.GetCloudGiftMappingAsync(slug, window.Hwid);
        Assert.True(cloud != null, cloudError);
        Assert.Contains("\"rose\"", cloud!.MappingJson);
        Assert.DoesNotContain("\"follow\"", cloud.MappingJson);
        // The game folder's mapping file is rewritten as well.
        Assert.DoesNotContain("\"follow\"", File.ReadAllText(Path.Combine(window.Game, "gift_effect_mapping.json")));
    }

    [Fact]
    public async Task A_saved_preset_that_gives_a_default_event_another_effect_keeps_it_when_applied_to_the_game()
    {
        // No dialog is needed; only the form's save and apply methods are called.
        using var window = Open("http://127.0.0.1:9", dialog: false);
        var version = GiftMappingSchemaCompatibility.SupportedSchemaVersion;
        // Not customized: its rules override the game's default rules by event key.
        var saved = JsonSerializer.Serialize(new { schema_version = version, schema_id = "gift_mapping_document_v" + version, presets_customized = false,
            presets = new[] { new { id = "rose", event_type = "gift", event_config = new { gift_name = "Rose" }, effect_id = "slow_down" } } });
        // Rose is remapped to slow_down, against the game's default of speed_up.
        await OnUi<object?>(window.Form, () =>
        {
            Call(window.Form, "SavePersistedGiftMapping", saved);
            // Apply merges the saved rules into the game's mapping file.
            return Call(window.Form, "ApplyPersistedGiftMappingOverride");
        });
        var presets = JsonDocument.Parse(File.ReadAllText(Path.Combine(window.Game, "gift_effect_mapping.json"))).RootElement.GetProperty("presets");
        // Rose keeps the saved effect rather than the game's default.
        Assert.Equal("slow_down", presets.EnumerateArray().Single(p => p.GetProperty("id").GetString() == "rose").GetProperty("effect_id").GetString());
    }

    [Fact]
    public async Task A_cloud_mapping_whose_checksum_does_not_match_is_ignored_and_a_matching_one_applied()
    {
        // A cloud that answers the mapping GET with the checksum it is given.
        var cloudServer = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which is read back below for the URL.
        cloudServer.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)cloudServer.LocalEndpoint).Port;
        using var window = Open(url, dialog: false);
        // A stored session valid for a day lets the sync run without signing in.
        window.Account.SaveSession(new LauncherSessionData("token", DateTime.UtcNow.AddDays(1).ToString("o"), new LauncherSessionUser(1, "a@test.invalid")), window.Hwid);
        var schema = "gift_mapping_document_v" + GiftMappingSchemaCompatibility.SupportedSchemaVersion;
        var mapping = JsonSerializer.Serialize(new { schema_version = GiftMappingSchemaCompatibility.SupportedSchemaVersion, schema_id = schema, updated_at = DateTime.UtcNow.ToString("o"),
            presets = new[] { new { id = "cloud", event_type = "follow", effect_id = "speed_up" } } });
        // Lower-case hex SHA-256 of the exact UTF-8 mapping text, the only checksum that should be
        // accepted.
        var sha = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(mapping)).Select(b => b.ToString("x2")));

        // The server loop reads this on each request, so SyncWith can change what the next answer
        // carries.
        var checksum = "";
        // Every request (the launcher also posts funnel events) gets the mapping with the current checksum.
        _ = Task.Run(() =>
        {
            // Serves one connection at a time until the listener is stopped.
            while (true)
            {
                using var client = cloudServer.AcceptTcpClient();
                var stream = client.GetStream();
                var request = new StringBuilder();
                // Reads byte by byte up to the blank line that ends the headers. Any request body
                // is left unread, and the connection is closed after the answer.
                for (int c; !request.ToString().EndsWith("\r\n\r\n") && (c = stream.ReadByte()) >= 0;) request.Append((char)c);
                // The mapping goes out as a JSON string next to the checksum under test.
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = true, data = new { game_slug = "g", schema_version = 2, schema_id = schema, mapping_json = mapping, checksum, updated_at = "2026-01-01T00:00:00Z" } }));
                // Content-Length and Connection: close tell the client where the answer ends.
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head.Concat(body).ToArray(), 0, head.Length + body.Length);
            }
        });

        async Task<bool> SyncWith(string sent)
        {
            // Set before the sync, so the server's next answer carries it.
            checksum = sent;
            await OnUi<object?>(window.Form, () => Call(window.Form, "SyncCloudGiftMappingBeforeApplyAsync", CancellationToken.None));
            // The override file exists only once a cloud mapping has been applied.
            return await OnUi<bool>(window.Form, () => File.Exists((string)Call(window.Form, "GetGiftMappingOverridePath")!));
        }

        // A checksum of zeros does not match the mapping, so nothing is written. This call must
        // come first, because a file left by the matching sync would make the check pass.
        Assert.False(await SyncWith(new string('0', 64)));
        // The matching checksum makes the same mapping apply.
        Assert.True(await SyncWith(sha));
        // Stopping the listener ends the server loop with an exception from AcceptTcpClient.
        cloudServer.Stop();
    }

    [Fact]
    public async Task An_effect_test_reaches_a_game_on_the_pipe_as_a_simulated_event()
    {
        using var window = Open("http://127.0.0.1:9");
        var (pipeName, secret) = await OnUi<(string, string)>(window.Form, () =>
        {
            // Sets up a game session for game 7, marks the workspace game ready and gives it a run
            // token, so effect tests can be sent.
            Call(window.Form, "InitGameSession", 7);
            Set(window.Form, "_workspaceGameReady", true);
            Set(window.Form, "_runCts", new CancellationTokenSource());
            // The pipe name and session secret that the game needs for its handshake.
            return ((string)Get(Get(window.Form, "_pipeServer")!, "_pipeName")!, (string)Get(window.Form, "_gameSessionSecret")!);
        });
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.Run(() => pipe.Connect(10000));
        // The handshake carries the same game ID and secret the session was set up with.
        await MiddlewareTests.WriteFrame(pipe, JsonSerializer.Serialize(new { type = "handshake", game_id = 7, secret, version = "1.1", connection_kind = "Test" }));
        // The reply is read and discarded, so the next frame is the simulated event.
        await MiddlewareTests.ReadFrame(pipe);

        // What the workspace's "Try game effects" panel calls for a preset and a simulator viewer.
        var sent = await OnUi<int>(window.Form, () => Call(window.State, "SimulatePresetAsync", "follow", 1));

        // One event is sent for the follow preset and simulator viewer 1.
        Assert.Equal(1, sent);
        using var frame = JsonDocument.Parse((await MiddlewareTests.ReadFrame(pipe))!);
        Assert.Equal("event", frame.RootElement.GetProperty("type").GetString());
        var data = frame.RootElement.GetProperty("data");
        // The event names the preset and the simulator viewer ID the launcher assigns.
        Assert.Equal(("follow", "launcher-sim:quick-test-viewer-2"), (data.GetProperty("preset_id").GetString(), data.GetProperty("user_id").GetString()));
    }

    [Fact]
    public async Task A_game_audio_file_set_on_a_slot_is_applied_to_the_game_folder_and_reset_clears_it()
    {
        // Stand-in Server Game's slug (stubs/Backend/data/games.json), one the gift tools have audio slots for.
        using var window = Open(backend.Url, slug: "goal-rush");
        var (session, error) = await window.Account.LoginAsync(await backend.NewAccountAsync(paid: true), "password1", window.Hwid);
        Assert.True(session != null, error);
        var wav = Path.Combine(window.Game, "horn.wav");
        // Disposing the writer at once leaves a valid WAV with a header and no samples.
        using (new NAudio.Wave.WaveFileWriter(wav, new NAudio.Wave.WaveFormat(8000, 16, 1))) { }
        // Reads the slots object of the game's audio overrides file afresh on every call.
        JsonElement Slots() => JsonDocument.Parse(File.ReadAllText(Path.Combine(window.Game, "game_audio_overrides.json"))).RootElement.GetProperty("slots");

        // What a slot row's Choose does with the file picked, then what Reset does once confirmed.
        await OnUi<object?>(window.Form, () =>
        {
            // Takes the first slot the gift tools define for this game.
            var slot = ((System.Collections.IEnumerable)Call(window.Form, "GameAudioSlotDefinitionsForCurrentGame")!).Cast<object>().First();
            Call(window.Form, "SaveGameAudioSlotOverride", slot, wav, null, null);
            return Call(window.State, "ApplyGameAudioAsync");
        });
        var url = Slots().EnumerateObject().Single().Value.GetProperty("url").GetString()!;
        // The slot's url is relative to the game folder and points at a copy with the same bytes.
        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(Path.Combine(window.Game, url)));
        await OnUi<object?>(window.Form, () =>
        {
            // Reset followed by apply leaves the overrides file with no slots.
            Call(window.Form, "ResetGameAudioOverrides");
            return Call(window.State, "ApplyGameAudioAsync");
        });
        Assert.Empty(Slots().EnumerateObject());
    }

    [Fact]
    public async Task The_gift_catalogue_is_loaded_from_the_backends_gifts_and_from_the_bundled_file_when_the_backend_has_none()
    {
        // Works on a copy of the backend data, so its gifts file can be rewritten without
        // affecting the shared fixture.
        var data = StandIn.DataCopy();
        // The backend's gift list holds a single gift.
        File.WriteAllText(Path.Combine(data, "gifts.json"), "[{\"name\":\"Stand-in Star\",\"coins\":7}]");
        using var served = new BackendFixture(data);
        using var window = Open(served.Url, dialog: false);
        // The runtime service is pointed at the same server as the account service.
        Set(Get(window.Form, "_runtimeService")!, "_config", new GameConfig(0, "test", served.Url));
        async Task<List<string>> LoadAsync() => (await OnUi<System.Collections.IEnumerable>(window.Form, () =>
        {
            // Neither the catalogue Open presets nor the copy an earlier load saved is taken.
            Set(window.Form, "_giftCatalogCache", null);
            // Deleting the saved catalogue file makes every load go back to the backend.
            File.Delete((string)Call(window.Form, "GiftCatalogCachePath")!);
            return Call(window.Form, "LoadGiftCatalogAsync");
        })).Cast<object>().Select(gift => (string)Get(gift, "Name")!).ToList();

        // With gifts on the backend, the catalogue is exactly that list.
        Assert.Equal(["Stand-in Star"], await LoadAsync());
        // An empty backend list makes the load fall back to the bundled file, which includes Rose.
        // The fixture serves the rewritten file on the next request.
        File.WriteAllText(Path.Combine(data, "gifts.json"), "[]");
        Assert.Contains("Rose", await LoadAsync());
    }
}
