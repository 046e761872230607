namespace BelbeFen;

/// <summary>
/// Asks how many times a preset's effect acts per trigger, within the effect's Min..Max; "Use
/// default" leaves the quantity unset so the effect's default applies.
/// </summary>
internal sealed class EffectQuantityDialog : Form
{
    private readonly NumericUpDown _number;
    private readonly CheckBox _useDefault;

    internal EffectQuantityDialog(string effectName, EffectQuantityCapability capability, int? current, Color back)
    {
        Text = L.T("Quantity");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(360, 150);
        BackColor = back;
        ForeColor = Color.White;
        Font = Theme.BodyFont;
        var heading = new Label { Text = effectName, Bounds = new Rectangle(16, 12, 328, 24), AutoEllipsis = true };
        _number = new NumericUpDown
        {
            Bounds = new Rectangle(16, 44, 120, 26),
            Minimum = capability.Min,
            Maximum = Math.Max(capability.Min, capability.Max),
            Value = capability.Resolve(current)
        };
        var unit = new Label { Text = capability.DisplayUnit(current), Bounds = new Rectangle(144, 47, 200, 22) };
        _useDefault = new CheckBox { Text = L.F("Use default ({0})", capability.Resolve(null)), Bounds = new Rectangle(16, 76, 328, 24), Checked = current is null };
        _useDefault.CheckedChanged += (_, _) => _number.Enabled = !_useDefault.Checked;
        _number.Enabled = !_useDefault.Checked;
        var ok = new Button { Text = L.T("OK"), DialogResult = DialogResult.OK, Bounds = new Rectangle(184, 110, 76, 28), FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(268, 110, 76, 28), FlatStyle = FlatStyle.Flat };
        Controls.AddRange([heading, _number, unit, _useDefault, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>The chosen quantity, or null for the effect's default.</summary>
    internal int? Quantity => _useDefault.Checked ? null : (int)_number.Value;
}
