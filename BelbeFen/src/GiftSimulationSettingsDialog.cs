/*
 * Shows the simulator's test settings as a modal dark dialog, seeded from the caller's current
 * values and read back through five properties after it closes. OK closes the dialog only when
 * TikTokGiftSimulator.ParseQuantities accepts the quantity text. Otherwise the parser's
 * FormatException message appears in the red label and the dialog stays open, so an accepted
 * dialog always carries quantities the simulator can read.
 */
namespace BelbeFen;

/// <summary>
/// The presets editor's Test Settings: how simulated gifts are delivered (at once, after a fixed
/// delay, or batched), the click quantities of one test ("1, 5, 10"), whether each frame is sent
/// twice and whether the combo is ended at the close.
/// </summary>
internal sealed class GiftSimulationSettingsDialog : Form
{
    /// <summary>
    /// The item order must follow DeliveryMode's numeric values, because the constructor and Mode
    /// both cast between the enum and SelectedIndex.
    /// </summary>
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(170, 14, 174, 26) };
    private readonly NumericUpDown _delay = new() { Minimum = 0, Maximum = 60_000, Increment = 100, Bounds = new Rectangle(170, 48, 174, 26) };
    private readonly TextBox _quantities = new() { Bounds = new Rectangle(170, 82, 174, 26) };
    private readonly CheckBox _duplicate = new() { Text = L.T("Send each event twice"), Bounds = new Rectangle(16, 116, 328, 24) };
    private readonly CheckBox _endCombo = new() { Text = L.T("End the combo"), Bounds = new Rectangle(16, 144, 328, 24) };
    private readonly Label _error = new() { Bounds = new Rectangle(16, 172, 328, 22), ForeColor = Color.FromArgb(255, 100, 118) };

    internal GiftSimulationSettingsDialog(GiftSimulationQueue.DeliveryMode mode, long delayMilliseconds, string quantities, bool duplicate, bool endCombo)
    {
        Text = L.T("Test Settings");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(360, 240);
        BackColor = Color.FromArgb(25, 28, 39);
        ForeColor = Color.White;
        Font = Theme.BodyFont;
        _mode.Items.AddRange([L.T("Immediately"), L.T("After a fixed delay"), L.T("In batches")]);
        _mode.SelectedIndex = (int)mode;
        // Setting Value outside 0..60000 would throw, so the incoming delay is clamped first:
        // 90000 becomes 60000 and -5 becomes 0.
        _delay.Value = Math.Max(0, Math.Min(60_000, delayMilliseconds));
        _quantities.Text = quantities;
        _duplicate.Checked = duplicate;
        _endCombo.Checked = endCombo;
        var ok = new Button { Text = L.T("OK"), Bounds = new Rectangle(184, 202, 76, 28), FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(268, 202, 76, 28), FlatStyle = FlatStyle.Flat };
        // OK has no DialogResult of its own, so a rejected quantity text leaves the dialog open
        // instead of closing it with OK.
        ok.Click += (_, _) =>
        {
            // The quantities are checked as the simulator reads them before the dialog closes.
            try { TikTokGiftSimulator.ParseQuantities(_quantities.Text); }
            catch (FormatException ex) { _error.Text = ex.Message; return; }
            DialogResult = DialogResult.OK;
        };
        Controls.AddRange([
            new Label { Text = L.T("Delivery"), Bounds = new Rectangle(16, 17, 150, 22) }, _mode,
            new Label { Text = L.T("Delay (ms)"), Bounds = new Rectangle(16, 51, 150, 22) }, _delay,
            new Label { Text = L.T("Quantities"), Bounds = new Rectangle(16, 85, 150, 22) }, _quantities,
            _duplicate, _endCombo, _error, ok, cancel]);
        // Enter runs the same validating click, and Escape closes through the Cancel button.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// These are read once the dialog has returned OK, and the cast back to the enum relies on the
    /// item order set in the constructor.
    /// </summary>
    internal GiftSimulationQueue.DeliveryMode Mode => (GiftSimulationQueue.DeliveryMode)_mode.SelectedIndex;
    internal long DelayMilliseconds => (long)_delay.Value;
    internal string Quantities => _quantities.Text.Trim();
    internal bool Duplicate => _duplicate.Checked;
    internal bool EndCombo => _endCombo.Checked;
}
