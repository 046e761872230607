/*
 * Checks small launcher rules in isolation: overlay layout clamping, the overlay group limit and
 * mapping size, the quantity button label, adding the time zone to a request body, feedback
 * attachment sizes and the outcomes of the startup session check.
 */
using System.Text.Json.Nodes;
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

public class LauncherRulesTests
{
    [Fact]
    public void Overlay_layout_normalize_clamps_values_and_keeps_zero_as_automatic()
    {
        // Trace: the unknown mode becomes horizontal, 500 is capped at 240, −4 rises to 0, 50
        // rises to 120 and −300 rises to −120. A size of 0 stays 0, meaning automatic.
        var layout = new GiftOverlayLayout(Mode: "diagonal", GiftIconSize: 0, EffectIconSize: 500, Spacing: -4, CardWidth: 50, GiftX: -300, TextSize: 0).Normalize();
        Assert.Equal(("horizontal", 0, 240, 0, 120, -120, 0), (layout.Mode, layout.GiftIconSize, layout.EffectIconSize, layout.Spacing, layout.CardWidth, layout.GiftX, layout.TextSize));
    }

    [Fact]
    public void Overlay_group_limits_count_display_groups_once_across_both_places()
    {
        // Builds a mapping with the same group names under overlays and under overlay_snapshot's
        // profiles.
        string Mapping(int overlays, int snapshot) =>
            new JsonObject
            {
                ["overlays"] = Groups(overlays),
                ["overlay_snapshot"] = new JsonObject { ["profiles"] = Groups(snapshot) },
            }.ToJsonString();
        static JsonObject Groups(int n)
        {
            // Every group object has an all entry beside the numbered display groups.
            var o = new JsonObject { ["all"] = 1 };
            for (var i = 0; i < n; i++) o["display_" + i] = i;
            return o;
        }
        // Seven display groups present in both places count as seven and pass.
        Assert.Null(OverlayGroupLimits.ValidateMapping(Mapping(7, 7)));
        // An eighth display group in the snapshot alone is enough to exceed the limit.
        Assert.Equal(OverlayGroupLimits.GroupError, OverlayGroupLimits.ValidateMapping(Mapping(7, 8)));
        // One byte over the size limit gives the size error, even though the text is not JSON.
        Assert.Equal(OverlayGroupLimits.SizeError, OverlayGroupLimits.ValidateMapping(new string(' ', OverlayGroupLimits.MaxMappingBytes + 1)));
    }

    [Fact]
    public void Quantity_button_text_drops_the_word_when_the_label_would_wrap()
    {
        using var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 9f);
        // The first call gives the fixed label. The other two differ only in width: 1000 fits the
        // full label, while 60 drops the word Quantity.
        Assert.Equal("Quantity: fixed", QuantityButtonText.Format(false, 3, false, font, 400));
        Assert.Equal("⚠ Quantity: 3 · Edit", QuantityButtonText.Format(true, 3, true, font, 1000));
        Assert.Equal("⚠ 3 · Edit", QuantityButtonText.Format(true, 3, true, font, 60));
    }

    [Fact]
    public void Time_zone_is_added_to_an_object_request_and_malformed_requests_pass_unchanged()
    {
        var zone = LauncherTimeZone.ReadIanaId();
        Assert.NotNull(zone);
        // An object request gains timezone_id set to the system's IANA zone.
        Assert.Equal(zone, JsonNode.Parse(LauncherTimeZone.AddToRequest("{\"a\":1}"))!["timezone_id"]!.GetValue<string>());
        // Non-object JSON comes back unchanged.
        Assert.Equal("[1]", LauncherTimeZone.AddToRequest("[1]"));
    }

    /// <summary>
    /// Videos may reach exactly 500 MiB, with the extension matched regardless of case. An image
    /// one byte over 100 MiB fails, and so does an empty file.
    /// </summary>
    [Theory]
    [InlineData("clip.MP4", 500L * 1024 * 1024, true)]
    [InlineData("clip.webm", 500L * 1024 * 1024 + 1, false)]
    [InlineData("shot.png", 100L * 1024 * 1024 + 1, false)]
    [InlineData("shot.png", 0L, false)]
    public void Feedback_attachment_limits_allow_larger_videos(string file, long bytes, bool valid) =>
        Assert.Equal(valid, FeedbackAttachmentLimits.IsValidSize(file, bytes));
    [Fact]
    public async Task Startup_session_check_retries_then_asks_to_retry_or_to_sign_in()
    {
        var retries = 0;
        // Every attempt fails while a session stays saved, so the check ends by asking to retry
        // after MaxAttempts − 1 retries.
        var failing = await StartupSessionVerifier.CheckAsync(() => Task.FromResult(false), () => true, () => true,
            () => Task.CompletedTask, () => retries++);
        Assert.Equal((StartupSessionState.RetryRequired, StartupSessionVerifier.MaxAttempts - 1), (failing, retries));

        var saved = true;
        // A failed attempt that removes the saved session ends with a sign-in request instead.
        var refused = await StartupSessionVerifier.CheckAsync(() => { saved = false; return Task.FromResult(false); }, () => saved, () => true,
            () => Task.CompletedTask, () => { });
        Assert.Equal(StartupSessionState.SignInRequired, refused);

        var calls = 0;
        // The second attempt succeeds, so the check reports the session as authenticated.
        var recovered = await StartupSessionVerifier.CheckAsync(() => Task.FromResult(++calls == 2), () => true, () => calls < 3,
            () => Task.CompletedTask, () => { });
        Assert.Equal(StartupSessionState.Authenticated, recovered);
    }
}
