using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>The entry returned by the launcher membership query.</summary>
internal record LauncherMembershipData(
    [property: JsonPropertyName("plan_code")] string PlanCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("credits_total")] int CreditsTotal,
    [property: JsonPropertyName("credits_used")] int CreditsUsed,
    [property: JsonPropertyName("credits_remaining")] int CreditsRemaining,
    [property: JsonPropertyName("tts_quota")] int TtsQuota,
    [property: JsonPropertyName("tts_enabled")] bool TtsEnabled,
    [property: JsonPropertyName("current_period_end")] string CurrentPeriodEnd,
    [property: JsonPropertyName("source_type")] string? SourceType = null,
    [property: JsonPropertyName("is_trial")] bool IsTrial = false
);

/// <summary>The data returned when a launcher membership order is placed.</summary>
internal record LauncherMembershipCheckoutData(
    [property: JsonPropertyName("already_active")] bool AlreadyActive,
    [property: JsonPropertyName("subscription_id")] int SubscriptionId,
    [property: JsonPropertyName("subscription_request_id")] string SubscriptionRequestId,
    [property: JsonPropertyName("unit_price")] decimal UnitPrice,
    [property: JsonPropertyName("redirect_url")] string RedirectUrl,
    [property: JsonPropertyName("out_trade_no")] string OutTradeNo,
    [property: JsonPropertyName("plan_code")] string PlanCode,
    [property: JsonPropertyName("current_period_end")] string CurrentPeriodEnd,
    [property: JsonPropertyName("source_type")] string SourceType,
    [property: JsonPropertyName("is_trial")] bool IsTrial,
    [property: JsonPropertyName("reused")] bool Reused,
    [property: JsonPropertyName("recovery")] bool Recovery = false
);
