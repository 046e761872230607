namespace BelbeFen;

/// <summary>
/// Checks a test-control interaction before it is fed to the live pipeline: a known event kind,
/// a gift that names itself, and counts inside the test limits (1..1000, as the webcast test path).
/// </summary>
internal static class TestInteractionValidation
{
    static readonly string[] Kinds = ["chat", "like", "gift", "social", "member", "join"];

    internal static void Validate(TikTokRelayMonitor.RelayEvent ev, string op, bool hasQuantities)
    {
        if (!Kinds.Contains(ev.Type)) throw new ArgumentException("Unknown interaction type: " + ev.Type);
        switch (ev.Type)
        {
            case "gift":
                if (ev.GiftId <= 0 && string.IsNullOrWhiteSpace(ev.GiftName)) throw new ArgumentException("A gift needs an id or a name");
                if (ev.DiamondCount < 0) throw new ArgumentException("Diamond count cannot be negative");
                // A send with quantities takes its counts from them, not from the frame.
                if (!(op == "send" && hasQuantities) && ev.RepeatCount is < 1 or > 1000) throw new ArgumentException("Repeat count outside test limit");
                break;
            case "like":
                if (ev.LikeCount is < 0 or > 1000) throw new ArgumentException("Like count outside test limit");
                break;
            case "social":
                if (ev.SocialAction is not (1 or 3)) throw new ArgumentException("Social action must be 1 (follow) or 3 (share)");
                break;
        }
    }
}
