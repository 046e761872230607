namespace BelbeFen;

/// <summary>Widths of the setup dialogs' controls, measured from their localized text.</summary>
internal static class SetupTextLayout
{
    /// <summary>The text's width plus minimumPadding, never below minimum.</summary>
    internal static int Width(string text, Font font, int minimum, int minimumPadding = 0) =>
        Math.Max(minimum, TextRenderer.MeasureText(text, font).Width + minimumPadding);
}
