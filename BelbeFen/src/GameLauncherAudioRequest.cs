using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BelbeFen;

/// <summary>
/// Audio request posted by the game, serialised as JSON.
/// </summary>
public sealed class GameLauncherAudioRequest
{
    /// <summary>
    /// Both "action" and "audio_action" are read; NormalizedAction prefers the latter.
    /// </summary>
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("audio_action")] public string AudioAction { get; set; } = "";
    /// <summary>Name of the audio slot to act on.</summary>
    [JsonPropertyName("slot")] public string Slot { get; set; } = "";
    /// <summary>Loop this slot.</summary>
    [JsonPropertyName("loop")] public bool Loop { get; set; } = false;
    /// <summary>The trimmed audio action when present, otherwise the trimmed action.</summary>
    [JsonIgnore]
    public string NormalizedAction => string.IsNullOrWhiteSpace(AudioAction) ? Action.Trim() : AudioAction.Trim();
}
