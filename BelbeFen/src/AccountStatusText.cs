/*
 * Turns raw account and payment values into display text: Format maps known status codes to
 * localized phrases, and Ltr keeps left-to-right values such as dates or IDs intact inside a
 * right-to-left interface.
 */
namespace BelbeFen;

internal static class AccountStatusText
{
    /// <summary>
    /// In RTL mode the value is wrapped in left-to-right embedding marks and its hyphens and spaces
    /// become non-breaking, so "2024-01 card" stays on one line in reading order; in LTR mode or
    /// for empty input it is returned as is, with null becoming "".
    /// </summary>
    internal static string Ltr(string value) =>
        L.RightToLeft && !string.IsNullOrEmpty(value)
            ? "\u202A" + value.Replace("-", "‑").Replace(" ", "\u00A0") + "\u202C"
            : value ?? "";

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " PAST_DUE " gives "Payment overdue";
    /// unknown codes are returned trimmed but with their original case, and null gives "".
    /// </summary>
    internal static string Format(string status) => (status ?? "").Trim().ToLowerInvariant() switch
    {
        "success" or "succeeded" or "payment_success" or "paid" => L.T("Payment successful"),
        "failure" or "failed" => L.T("Payment failed"),
        "expired" or "incomplete_expired" => L.T("Expired"),
        "pending" or "processing" => L.T("Pending"),
        "cancelled" or "canceled" => L.T("Cancelled"),
        "active" => L.T("Active"),
        "inactive" => L.T("Inactive"),
        "unpaid" or "past_due" => L.T("Payment overdue"),
        _ => (status ?? "").Trim(),
    };
}
