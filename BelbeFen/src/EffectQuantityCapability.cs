using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// The "quantity" of an effect in gift_effects.json: whether a preset may choose how many times
/// the effect acts per trigger, within Min..Max, and the unit it is counted in.
/// </summary>
internal sealed class EffectQuantityCapability
{
    [JsonPropertyName("supported")] public bool Supported { get; set; }
    [JsonPropertyName("min")] public int Min { get; set; } = 1;
    [JsonPropertyName("max")] public int Max { get; set; } = 1;
    [JsonPropertyName("default")] public int Default { get; set; } = 1;
    [JsonPropertyName("unit")] public string Unit { get; set; } = "";
    [JsonPropertyName("unit_plural")] public string UnitPlural { get; set; } = "";

    /// <summary>No quantity (the default applies) or one within Min..Max.</summary>
    public bool IsValid(int? quantity) => quantity is null || (quantity >= Min && quantity <= Max);

    /// <summary>The quantity a trigger uses: the chosen one when valid, else the default kept in range.</summary>
    public int Resolve(int? quantity) =>
        quantity is { } chosen && IsValid(chosen) ? chosen : Math.Max(Min, Math.Min(Max, Default));

    public string DisplayUnit(int? quantity)
    {
        var unit = Resolve(quantity) == 1 || string.IsNullOrEmpty(UnitPlural) ? Unit : UnitPlural;
        return L.T(unit);
    }

    /// <summary>
    /// The effect's label with its quantity: "{n}" in the label is replaced; otherwise a catalog
    /// label gets "×n" when a quantity was chosen, and a label the user wrote is left as it is.
    /// </summary>
    public string DisplayLabel(string label, int? quantity, bool hasOverride)
    {
        if (!Supported) return label;
        var n = Resolve(quantity).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (label.Contains("{n}")) return label.Replace("{n}", n);
        return hasOverride || quantity is null ? label : label + " ×" + n;
    }
}
