/*
 * Maps snake_case JSON keys to a game's id, name and API base URL; website URL and environment
 * default to null when not supplied.
 */
using System.Text.Json.Serialization;

namespace BelbeFen;

internal record GameConfig(
    [property: JsonPropertyName("game_id")] int GameId,
    [property: JsonPropertyName("game_name")] string GameName,
    [property: JsonPropertyName("api_base_url")] string ApiBaseUrl,
    [property: JsonPropertyName("website_base_url")] string WebsiteBaseUrl = null,
    [property: JsonPropertyName("environment")] string Environment = null);
