/*
 * Sizes and words the quantity button label, measuring wrapped text at the button width less 12
 * pixels, with at least 24 pixels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

    internal static class QuantityButtonText
    {
        /// <summary>
        /// Measured wrapped height plus 4 pixels, never less than 40.
        /// </summary>
        internal static int Height(string text, Font font, int width) =>
            Math.Max(40, TextRenderer.MeasureText(
                text, font, new Size(Math.Max(24, width - 12), int.MaxValue),
                TextFormatFlags.WordBreak).Height + 4);

        internal static string Format(bool editable, int value, bool invalid, Font font, int width)
        {
            if (!editable) return L.T("Quantity: fixed");
            string prefix = invalid ? "⚠ " : "";
            string text = prefix + L.T("Quantity") + ": " + value + " · " + L.T("Edit");
            // If the full label wraps past 36 pixels, the Quantity word is dropped and the warning
            // prefix, value and Edit remain.
            if (TextRenderer.MeasureText(text, font, new Size(Math.Max(24, width - 12), int.MaxValue),
                    TextFormatFlags.WordBreak).Height > 36)
                text = prefix + value + " · " + L.T("Edit");
            return text;
        }
    }
