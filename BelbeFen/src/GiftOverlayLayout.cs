/*
 * Immutable overlay layout whose Normalize returns a copy with unrecognized strings replaced by
 * defaults and numbers clamped, leaving the original record unchanged.
 */
using System;

namespace BelbeFen;

/// <summary>Creator-controlled overlay layout. Normalize keeps all values within supported ranges.</summary>
public sealed record GiftOverlayLayout(
    string Mode = "horizontal",
    string TextPosition = "right",
    int GiftIconSize = 0,
    int EffectIconSize = 42,
    int Spacing = 8,
    string Alignment = "center",
    int CardWidth = 0,
    int GiftX = 0,
    int GiftY = 0,
    int EffectX = 0,
    int EffectY = 0,
    int TextX = 0,
    int TextY = 0,
    bool SharedPositions = false,
    bool CenterAnchored = false,
    int CardHeight = 0,
    int TextSize = 0)
{
    public GiftOverlayLayout Normalize()
    {
        // Zero for GiftIconSize, CardWidth, CardHeight and TextSize is kept as is rather than
        // clamped, so CardWidth 0 stays 0 while 50 becomes 120. Offsets clamp to ±120, so GiftX
        // 300 becomes 120. String checks are case-sensitive, so "Stacked" becomes "horizontal".
        return this with
        {
            GiftX = Math.Clamp(GiftX, -120, 120),
            GiftY = Math.Clamp(GiftY, -120, 120),
            EffectX = Math.Clamp(EffectX, -120, 120),
            EffectY = Math.Clamp(EffectY, -120, 120),
            TextX = Math.Clamp(TextX, -120, 120),
            TextY = Math.Clamp(TextY, -120, 120),
            Mode = Mode is "stacked" or "compact" ? Mode : "horizontal",
            TextPosition = TextPosition is "left" or "above" or "below" ? TextPosition : "right",
            GiftIconSize = GiftIconSize == 0 ? 0 : Math.Clamp(GiftIconSize, 18, 80),
            EffectIconSize = Math.Clamp(EffectIconSize, 18, 240),
            Spacing = Math.Clamp(Spacing, 0, 32),
            Alignment = Alignment is "left" or "right" ? Alignment : "center",
            CardWidth = CardWidth == 0 ? 0 : Math.Clamp(CardWidth, 120, 600),
            CardHeight = CardHeight == 0 ? 0 : Math.Clamp(CardHeight, 60, 600),
            TextSize = TextSize == 0 ? 0 : Math.Clamp(TextSize, 12, 64)
        };
    }
}
