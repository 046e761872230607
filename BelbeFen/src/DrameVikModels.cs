/*
 * Records bound by their JSON property names describe a gift feed, where each event carries an id,
 * gift name, coin value, repeat count, icon URL and source.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace BelbeFen;

// ============================================================
// Gift feed data
// ============================================================
record GiftFeedEvent(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("gift_name")] string GiftName,
    [property: JsonPropertyName("coins")] int Coins,
    [property: JsonPropertyName("repeat_count")] int RepeatCount,
    [property: JsonPropertyName("icon_url")] string IconUrl,
    [property: JsonPropertyName("source")] string Source
);

/// <summary>
/// Pairs the event list with a separate latest_id value, and the attributes fix the wire names so
/// renaming these properties leaves the JSON format unchanged.
/// </summary>
record GiftFeedData(
    [property: JsonPropertyName("events")] List<GiftFeedEvent> Events,
    [property: JsonPropertyName("latest_id")] long LatestId
);
