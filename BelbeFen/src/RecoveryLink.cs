/*
 * Builds the download page address and gives the user ways to reach a link when the shell cannot
 * open it. Open starts the default handler. ControlsFor pairs a read-only address box with Open
 * and Copy buttons, and ShowCheckout wraps those controls in a modal dialog that reports whether
 * either action succeeded.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelbeFen;

internal static class RecoveryLink
{
    /// <summary>
    /// A website value that is not an absolute https URL is replaced by a fixed site chosen by
    /// environment; the rooted /download/ path replaces any path on the base.
    /// </summary>
    internal static Uri DownloadPage(string website, string environment)
    {
        if (!Uri.TryCreate(website, UriKind.Absolute, out Uri? siteBase) ||
            siteBase.Scheme != Uri.UriSchemeHttps)
        {
            siteBase = new Uri(environment == "staging"
                ? "https://staging.game-portal.example"
                : "https://game-portal.example");
        }
        return new Uri(siteBase, "/download/");
    }

    /// <summary>
    /// Returns false instead of throwing when the shell start fails, so callers can fall back to
    /// copying the link.
    /// </summary>
    internal static bool Open(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Row 0 holds the address across both columns, and row 1 splits Open and Copy evenly. When
    /// either action fails, focus and selection move to the address so the user can copy it by
    /// hand.
    /// </summary>
    internal static Panel ControlsFor(Uri uri, string openLabel, Action? onSuccess = null)
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(2)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        var address = new TextBox { ReadOnly = true, Text = uri.AbsoluteUri, Dock = DockStyle.Fill };
        row.Controls.Add(address, 0, 0);
        row.SetColumnSpan(address, 2);
        var open = new Button { Text = openLabel, Dock = DockStyle.Fill };
        var copy = new Button { Text = L.T("Copy Link"), Dock = DockStyle.Fill };
        open.Click += (_, _) =>
        {
            if (Open(uri))
            {
                onSuccess?.Invoke();
                return;
            }
            address.Focus();
            address.SelectAll();
        };
        copy.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be taken,
                // for example while another process holds it.
                Clipboard.SetText(uri.AbsoluteUri);
                copy.Text = L.T("Copied");
                onSuccess?.Invoke();
            }
            catch (ExternalException)
            {
                address.Focus();
                address.SelectAll();
            }
        };
        row.Controls.Add(open, 0, 1);
        row.Controls.Add(copy, 1, 1);
        return row;
    }

    internal static bool ShowCheckout(Form owner, Uri uri)
    {
        using var dialog = new Form
        {
            Text = L.T("Membership Checkout"),
            ClientSize = new Size(460, 138),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        var warning = new Label
        {
            Text = L.T("Open Link Failed"),
            Dock = DockStyle.Top,
            Height = 35,
            Padding = new Padding(8)
        };
        // A success from either button sets DialogResult to OK, which closes the modal dialog;
        // closing it any other way makes the method return false.
        Panel controls = ControlsFor(uri, L.T("Retry"), () =>
        {
            dialog.DialogResult = DialogResult.OK;
        });
        controls.Dock = DockStyle.Fill;
        dialog.Controls.Add(controls);
        // The warning is added last, so docking places it first at the top and the Fill panel
        // takes the remaining space.
        dialog.Controls.Add(warning);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
