/*
 * Records that System.Text.Json fills from the launcher's snake_case JSON, one each for a
 * subscription offer, a subscription, account notification settings and the last payment. The
 * JsonPropertyName attributes on the positional properties link each JSON key to its constructor
 * parameter.
 */
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// LifetimePrice has a default of 0m, so a payload without lifetime_price still deserializes, with
/// 0m as the price.
/// </summary>
internal record LauncherSubscriptionOfferData(
    [property: JsonPropertyName("recurring_price")] decimal RecurringPrice,
    [property: JsonPropertyName("discord_trial_available")] bool DiscordTrialAvailable,
    [property: JsonPropertyName("lifetime_price")] decimal LifetimePrice = 0m);

/// <summary>
/// Status and all date fields stay raw strings, so any parsing or comparison is left to the caller.
/// </summary>
internal record LauncherSubscriptionData(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("subscription_no")] string SubscriptionNo,
    [property: JsonPropertyName("current_period_start")] string CurrentPeriodStart,
    [property: JsonPropertyName("current_period_end")] string CurrentPeriodEnd,
    [property: JsonPropertyName("next_billing_at")] string NextBillingAt,
    [property: JsonPropertyName("cancel_requested_at")] string CancelRequestedAt,
    [property: JsonPropertyName("cancelled_at")] string CancelledAt);

/// <summary>
/// Nullable ints keep a missing or null flag as null, separate from an explicit 0.
/// </summary>
internal record LauncherAccountSettingsData(
    [property: JsonPropertyName("notify_game_updates")] int? NotifyGameUpdates,
    [property: JsonPropertyName("notify_new_games")] int? NotifyNewGames,
    [property: JsonPropertyName("notify_weekly_free_games")] int? NotifyWeeklyFree,
    [property: JsonPropertyName("notify_product_updates")] int? NotifyProductUpdates);

/// <summary>
/// Amount is a decimal with no currency of its own; it is read together with Currency.
/// </summary>
internal record LauncherLastPaymentData(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("paid_at")] string PaidAt,
    [property: JsonPropertyName("created_at")] string CreatedAt);
