/*
 * Holds one gift overlay's settings as an immutable record: grid size, font and icon sizes, gap,
 * background opacity and display toggles, with optional layout, title, color and item list.
 */
namespace BelbeFen;

public sealed record GiftOverlayOptions(
    int Rows,
    int Columns,
    int FontSize,
    int IconSize,
    int Gap,
    int BackgroundOpacity,
    bool ShowBoxes,
    GiftOverlayLayout? Layout = null,
    string? Title = null,
    string? Color = null)
{
    public IReadOnlyList<string>? ItemIds { get; init; }
    public string Arrangement { get; init; } = "legacy";
    public int DefaultGroupsVersion { get; init; }
    public bool ShowEventDescription { get; init; } = true;
    public bool ShowEffectName { get; init; } = true;
    public bool ShowEffectImage { get; init; } = true;
    public bool ShowPositive { get; init; } = true;
    public bool ShowNegative { get; init; } = true;
    /// <summary>
    /// A polarity of "negative", in any letter case, uses ShowNegative; any other value, null
    /// included, uses ShowPositive.
    /// </summary>
    public bool IncludesPolarity(string? polarity) => string.Equals(polarity, "negative", StringComparison.OrdinalIgnoreCase) ? ShowNegative : ShowPositive;
    /// <summary>
    /// A one-row, five-column grid with boxes shown; every other member keeps its declared default.
    /// </summary>
    public static GiftOverlayOptions Default { get; } = new(1, 5, 22, 42, 10, 48, true);
}
