using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// A game's launch_config.json: how GameLauncher starts it ("web", "native", "preview" or
/// "roblox"), the bridge beside it, and the connect notice the launcher shows.
/// </summary>
public sealed class LaunchConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("web_folder")] public string WebFolder { get; set; } = "";
    [JsonPropertyName("web_port")] public int WebPort { get; set; }
    [JsonPropertyName("bridge_exe")] public string BridgeExe { get; set; } = "";
    [JsonPropertyName("bridge_port")] public int BridgePort { get; set; }
    [JsonPropertyName("window_width")] public int WindowWidth { get; set; }
    [JsonPropertyName("window_height")] public int WindowHeight { get; set; }
    [JsonPropertyName("native_exe")] public string NativeExe { get; set; } = "";
    [JsonPropertyName("native_working_dir")] public string NativeWorkingDir { get; set; } = "";
    [JsonPropertyName("native_args")] public string NativeArgs { get; set; } = "";
    [JsonPropertyName("native_args_template")] public string NativeArgsTemplate { get; set; } = "";
    [JsonPropertyName("shared_runtime")] public SharedRuntimeInfo? SharedRuntime { get; set; }
    /// <summary>Set when the shared runtime has been prepared; null otherwise.</summary>
    [JsonIgnore] public string? PreparedRuntimeRoot { get; set; }
    [JsonPropertyName("event_protocol")] public string EventProtocol { get; set; } = "";
    /// <summary>Gifts go to the game as the preset effects they trigger, not as gifts the game maps itself.</summary>
    [JsonPropertyName("preset_effects_for_gifts")] public bool PresetEffectsForGifts { get; set; }
    [JsonPropertyName("tiktok_unique_id")] public string TikTokUniqueId { get; set; } = "";
    [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
    [JsonPropertyName("connect_title")] public string ConnectTitle { get; set; } = "";
    [JsonPropertyName("connect_guide_url")] public string ConnectGuideUrl { get; set; } = "";
    [JsonPropertyName("connect_steps")] public List<string> ConnectSteps { get; set; } = new();
    [JsonPropertyName("connect_copy_value")] public string ConnectCopyValue { get; set; } = "";
    [JsonPropertyName("connect_footnote")] public string ConnectFootnote { get; set; } = "";
    [JsonPropertyName("connect_scan_hint")] public string ConnectScanHint { get; set; } = "";
    [JsonPropertyName("connect_ready_port")] public int ConnectReadyPort { get; set; }

    public sealed class SharedRuntimeInfo
    {
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    }

    /// <summary>
    /// The bundled fallback game: game/launch_config.json beside the launcher; null when there is
    /// none or it cannot be read.
    /// </summary>
    public static LaunchConfig? Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "game", "launch_config.json");
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<LaunchConfig>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
