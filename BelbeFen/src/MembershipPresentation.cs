/*
 * Bundles a membership's access flags and display strings into one immutable, value-compared
 * record.
 */
namespace BelbeFen
{
    /// <summary>
    /// LifetimePrice and PaymentOverdue may be omitted, defaulting to zero and false.
    /// </summary>
    internal sealed record MembershipPresentation(
        bool Lifetime,
        bool HasAccess,
        bool Trial,
        bool Recurring,
        bool Cancelled,
        string Price,
        string PriceDetail,
        string Period,
        string Renewal,
        bool TrialInvite,
        decimal LifetimePrice = 0m,
        bool PaymentOverdue = false
    );
}
