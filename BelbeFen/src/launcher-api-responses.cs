/*
 * Declares immutable records that System.Text.Json fills from the launcher's JSON responses,
 * mapping each snake_case key to a PascalCase property. LauncherLibraryData is the outer shape and
 * nests billing and free-game records beside account, membership, subscription, game list and
 * offer data. LauncherStartGameData is a separate shape that carries a launch token and its
 * expiry.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// The property: target puts JsonPropertyName on the generated property. A bare attribute on a
/// positional record would land on the constructor parameter instead, where the serializer does not
/// read it.
/// </summary>
internal record LauncherLibraryData(
    [property: JsonPropertyName("user_id")]
    int UserId,
    [property: JsonPropertyName("account")]
    LauncherAccountSettingsData Account,
    [property: JsonPropertyName("membership")]
    LauncherMembershipData Membership,
    [property: JsonPropertyName("subscription")]
    LauncherSubscriptionData Subscription,
    [property: JsonPropertyName("billing")]
    LauncherBillingData Billing,
    [property: JsonPropertyName("free_game")]
    LauncherFreeGameData FreeGame,
    [property: JsonPropertyName("games")]
    List<LauncherGameItem> Games,
    [property: JsonPropertyName("subscription_offer")]
    LauncherSubscriptionOfferData SubscriptionOffer);

/// <summary>
/// Every timestamp here is kept as a raw string and never parsed, so callers must convert it
/// themselves. A key missing from the JSON leaves its string null and LatestOrderReusable false.
/// </summary>
internal record LauncherBillingData(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("next_billing_at")]
    string NextBillingAt,
    [property: JsonPropertyName("current_period_end")]
    string CurrentPeriodEnd,
    [property: JsonPropertyName("cancel_requested_at")]
    string CancelRequestedAt,
    [property: JsonPropertyName("cancelled_at")]
    string CancelledAt,
    [property: JsonPropertyName("latest_order_status")]
    string LatestOrderStatus,
    [property: JsonPropertyName("latest_order_no")]
    string LatestOrderNo,
    [property: JsonPropertyName("latest_order_checkout_expires_at")]
    string LatestOrderCheckoutExpiresAt,
    [property: JsonPropertyName("latest_order_reusable")]
    bool LatestOrderReusable,
    [property: JsonPropertyName("last_payment")]
    LauncherLastPaymentData LastPayment);

internal record LauncherFreeGameData(
    [property: JsonPropertyName("game_id")]
    int GameId,
    [property: JsonPropertyName("slug")]
    string Slug,
    [property: JsonPropertyName("title")]
    string Title,
    [property: JsonPropertyName("ends_at")]
    string EndsAt,
    [property: JsonPropertyName("period_key")]
    string PeriodKey);

internal record LauncherStartGameData(
    [property: JsonPropertyName("launch_token")]
    string LaunchToken,
    [property: JsonPropertyName("expires_at")]
    string ExpiresAt,
    [property: JsonPropertyName("game")]
    LauncherStartGameInfo Game,
    [property: JsonPropertyName("entitlement_expires_at")]
    string EntitlementExpiresAt);
