namespace BelbeFen;

/// <summary>
/// One icon to render on the gift-overlay canvas.
/// </summary>
public sealed record GiftOverlayItem(
    string GiftName,
    string EffectId,
    string EffectLabel,
    string Polarity,
    string ImageUrl,
    int Coins,
    string Group = "",
    string EffectIcon = "",
    int Quantity = 0,
    GiftOverlayLayout? Layout = null,
    string Id = "",
    string EffectImageUrl = "",
    string EventLabel = "");

/// <summary>
/// Immutable state snapshot the overlay reads. <see cref="Revision"/> is a
/// counter the client can compare to tell whether anything has changed.
/// </summary>
public sealed record GiftOverlaySnapshot(
  string GameKey,
  string GameTitle,
  IReadOnlyList<GiftOverlayItem> Items,
  GiftOverlayOptions Options,
  int Revision = 0,
  string? LastGiftName = null,
  string? LastUser = null,
  long LastEventId = 0,
  long LastEventUnixMs = 0,
  IReadOnlyList<GiftOverlayGroup>? Groups = null,
  IReadOnlyDictionary<string, GiftOverlayOptions>? Profiles = null)
{
    /// <summary>
    /// Shared fallback before any game is loaded: empty key and title, no items, default options,
    /// and Revision 0. Null Groups and Profiles mean none were supplied, so readers must handle
    /// null rather than expect empty collections.
    /// </summary>
    public static GiftOverlaySnapshot Empty { get; } = new(
    "", "", Array.Empty<GiftOverlayItem>(), GiftOverlayOptions.Default);
}
