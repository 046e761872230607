namespace BelbeFen;

/// <summary>
/// Checks a frame the staging test control wants to send or replay before the launcher processes
/// it as a live interaction; a frame that no live transport could deliver is refused.
/// </summary>
internal static class TestInteractionValidation
{
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal) { "chat", "like", "gift", "social", "member" };

    internal static void Validate(TikTokRelayMonitor.RelayEvent frame, string op, bool hasQuantities)
    {
        if (!Types.Contains(frame.Type))
            throw new ArgumentException("Unsupported interaction type: " + frame.Type);
        // A quantity scenario only makes sense for a gift send.
        if (hasQuantities && (op != "send" || frame.Type != "gift"))
            throw new ArgumentException("Quantities apply to gift sends only");
        if (frame.Type == "gift" && (string.IsNullOrWhiteSpace(frame.GiftName) || frame.GiftId < 0 || frame.DiamondCount < 0))
            throw new ArgumentException("A gift frame needs a gift name and non-negative id and price");
        if (string.IsNullOrWhiteSpace(frame.UserId) && string.IsNullOrWhiteSpace(frame.UniqueId))
            throw new ArgumentException("An interaction frame needs a user");
    }
}
