/*
 * Exercises three gift tool services without a form. The overlay's local HTTP server and its state
 * after a gift are checked. The local audio player is run on a real WAV and on a text file. The
 * save queue must run saves one at a time and skip a pending save that a newer one replaces.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using BelbeFen;
using NAudio.Wave;
using Xunit;

namespace FenneRen.Tests;

public class GiftToolsTests
{
    [Fact]
    public async Task Overlay_state_reflects_a_gift_event_and_test_refuses_a_wrong_token()
    {
        using var overlay = new GiftOverlayService();
        // EnsureStarted returns the overlay page URL; the base address is that URL without its
        // trailing /overlay.
        var url = overlay.EnsureStarted();
        var item = new GiftOverlayItem("Rose", "speed_up", "Speed up", "positive", "", 1, Id: "rose");
        overlay.Configure(GiftOverlaySnapshot.Empty with { GameKey = "standin-arena", Items = [item] });
        // This is the first gift notified, so lastEventId is expected to be 1.
        overlay.NotifyGift("Rose", "bo");
        using var http = new HttpClient();
        var baseUrl = url.Substring(0, url.Length - "/overlay".Length);

        Assert.Contains("window.BeetOverlay", await http.GetStringAsync(url));
        // A wrong token is refused with 403.
        var wrong = await http.GetAsync(baseUrl + "/test?token=wrong&gift=Lion");
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        using var state = JsonDocument.Parse(await http.GetStringAsync(baseUrl + "/state"));
        var root = state.RootElement;
        Assert.Equal(("Rose", "bo", 1L), (root.GetProperty("lastGiftName").GetString(), root.GetProperty("lastUser").GetString(), root.GetProperty("lastEventId").GetInt64()));
        Assert.Equal("speed_up", root.GetProperty("items")[0].GetProperty("effectId").GetString());
    }

    [Fact]
    public void Local_trigger_audio_plays_a_file_to_its_end_and_refuses_an_unsupported_one()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenneren-audio-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var wav = Path.Combine(dir, "cheer.wav");
            // 8000 bytes of 16-bit mono at 8000 Hz are 4000 samples.
            using (var writer = new WaveFileWriter(wav, new WaveFormat(8000, 16, 1)))
                writer.Write(new byte[8000], 0, 8000); // half a second
            var text = Path.Combine(dir, "cheer.txt");
            File.WriteAllText(text, "not audio");
            using var audio = new LocalTriggerAudioService();
            using var completed = new ManualResetEventSlim();
            string? completedAlias = null, warning = null;
            var started = System.Diagnostics.Stopwatch.StartNew();

            // Returns an alias for the playback; the last callback gets the same alias when the
            // file ends.
            var alias = audio.Play(wav, 80, message => warning = message, a => { completedAlias = a; completed.Set(); });

            Assert.NotNull(alias);
            Assert.True(completed.Wait(TimeSpan.FromSeconds(10)), warning);
            Assert.Equal(alias, completedAlias);
            // At least 450 ms of the 500 ms file must pass, with 50 ms allowed for timer slack, so
            // playback is not cut short.
            Assert.True(started.ElapsedMilliseconds >= 450, "played in real time");
            // A file that is not audio returns null and reports the warning through the callback.
            Assert.Null(audio.Play(text, 100, message => warning = message));
            Assert.Equal("Unsupported audio format. Use WAV, MP3 or OGG.", warning);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Preset_saves_run_one_at_a_time_and_a_superseded_pending_save_is_skipped()
    {
        using var saveLock = new SemaphoreSlim(1, 1);
        using var queue = new LatestPresetSaveQueue(saveLock);
        var running = new TaskCompletionSource<bool>();
        var ran = new List<string>();

        // The first save holds the lock until running completes, so the next two calls queue
        // behind it.
        var first = queue.SaveAsync(async () => { ran.Add("first"); return await running.Task; }, false);
        var stale = queue.SaveAsync(() => { ran.Add("stale"); return Task.FromResult(true); }, false);
        // Queued while stale is still waiting, so latest replaces it: stale then returns false
        // without running.
        var latest = queue.SaveAsync(() => { ran.Add("latest"); return Task.FromResult(true); }, true);
        running.SetResult(true);

        Assert.Equal((true, false, true), (await first, await stale, await latest));
        Assert.Equal(["first", "latest"], ran);
    }
}
