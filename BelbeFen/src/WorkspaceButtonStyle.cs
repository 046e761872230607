/*
 * Gives buttons a flat look with a fixed border and hover and press shades taken from each
 * button's back color. ApplyTree applies this to every Button in a control tree, recursively.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

internal static class WorkspaceButtonStyle
{
    internal static void Apply(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(103, 124, 148);
        button.FlatAppearance.BorderSize = 1;
        button.Cursor = Cursors.Hand;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.UseVisualStyleBackColor = false;

        // BackColor is read once here, so set it before styling. Hover adds 16 per channel, capped
        // at 255. Press subtracts 12, floored at 0. For example, (250,100,5) gives hover
        // (255,116,21) and press (238,88,0).
        var baseColor = button.BackColor;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(
            Math.Min(255, baseColor.R + 16),
            Math.Min(255, baseColor.G + 16),
            Math.Min(255, baseColor.B + 16));
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(
            Math.Max(0, baseColor.R - 12),
            Math.Max(0, baseColor.G - 12),
            Math.Max(0, baseColor.B - 12));
    }

    internal static void ApplyTree(Control root)
    {
        if (root is Button button)
        {
            Apply(button);
        }

        foreach (Control child in root.Controls)
        {
            ApplyTree(child);
        }
    }
}
