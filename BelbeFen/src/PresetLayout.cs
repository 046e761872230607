/*
 * Computes fixed pixel rectangles for a preset card's controls. PresetActionLayout places the
 * sound, combo, simulate, repeat and delete buttons, and returns the card height for three cases:
 * narrow, wide without gift and wide with gift. PresetEffectLayout places the artwork and the
 * name, description and button rectangles from the card width.
 */
using System;
using System.Drawing;

namespace BelbeFen;

/// <summary>UI-only (x,y,width,height) rules for the action buttons of a preset card.</summary>
internal readonly record struct PresetActionLayout(
    int Height,
    Rectangle Sound,
    Rectangle Combo,
    Rectangle Simulate,
    Rectangle Repeat,
    Rectangle Delete)
{
    internal static PresetActionLayout Calculate(
        bool narrow,
        bool gift,
        int simulateWidth = 82,
        int repeatWidth = 78)
    {
        // The narrow layout puts the buttons in one row at y 4; a gift adds the combo row at y 44,
        // giving height 76 instead of 40.
        if (narrow)
            return new PresetActionLayout(
                gift ? 76 : 40,
                new Rectangle(0, 4, 164, 32),
                new Rectangle(180, 44, 166, 25),
                new Rectangle(180, 4, gift ? 82 : 164, 32),
                new Rectangle(268, 4, 78, 32),
                new Rectangle(370, 4, 164, 32));

        // Without a gift, combo and repeat are Rectangle.Empty and the other three are stacked 42
        // pixels apart.
        if (!gift)
            return new PresetActionLayout(
                132,
                new Rectangle(8, 8, 164, 32),
                Rectangle.Empty,
                new Rectangle(8, 50, 164, 32),
                Rectangle.Empty,
                new Rectangle(8, 92, 164, 32));

        // With the defaults, 82 + 6 + 78 = 166 > 164, so simulate and repeat stack. With 80 and 70
        // (156) they share a row, and repeat fills the remaining 164 - 80 - 6 = 78 pixels whatever
        // repeatWidth is.
        bool sideBySide = simulateWidth + 6 + repeatWidth <= 164;
        var simulate = new Rectangle(8, 73, sideBySide ? simulateWidth : 164, 32);
        var repeat = sideBySide
            ? new Rectangle(simulate.Right + 6, 73, 164 - simulateWidth - 6, 32)
            : new Rectangle(8, simulate.Bottom + 4, 164, 32);
        // Delete and the height follow the last row. Stacked defaults: repeat bottom 141, delete
        // at y 147, height 187.
        var delete = new Rectangle(8, repeat.Bottom + 6, 164, 32);
        return new PresetActionLayout(delete.Bottom + 8,
            new Rectangle(8, 8, 164, 32),
            new Rectangle(8, 44, 164, 25),
            simulate, repeat, delete);
    }
}

internal static class PresetEffectLayout
{
    internal sealed record Layout(Rectangle Artwork, Rectangle Name, Rectangle Description,
        Rectangle ImageButton, Rectangle ChangeButton, Rectangle LabelButton);

    internal static Layout Calculate(int width, bool hasArtwork)
    {
        // Width 600 with artwork gives size 144, x 170 and available 414; the two bottom buttons
        // get half = min(146, 203) = 146.
        int size = width < 420 ? 96 : 144;
        int x = hasArtwork ? 12 + size + 14 : 16;
        // Clamped to 40 so very narrow widths still give positive rectangle sizes.
        int available = Math.Max(40, width - x - 16);
        int half = Math.Min(146, (available - 8) / 2);
        return new Layout(
            new Rectangle(12, (176 - size) / 2, size, size),
            new Rectangle(x, 20, Math.Max(32, available - 32), 28),
            new Rectangle(x, 55, available, 32),
            new Rectangle(x, 88, Math.Min(300, available), 28),
            new Rectangle(x, 124, half, 32),
            new Rectangle(x + half + 8, 124, half, 32));
    }
}
