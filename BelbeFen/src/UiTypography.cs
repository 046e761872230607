using System.Drawing.Text;
using System.Linq;

namespace BelbeFen;

/// <summary>
/// The UI font: a family that has the glyphs of the launcher's language, chosen among the fonts
/// installed on this machine.
/// </summary>
internal static class UiTypography
{
    public static string FamilyName { get; private set; } = "Segoe UI";

    /// <summary>
    /// The screen's DPI, for the windows that read Control.DeviceDpi: that property came with .NET
    /// Framework 4.7 and Mono's Windows Forms lacks it.
    /// </summary>
    public static int ScreenDpi => ScreenDpiOnce.Value;

    /// <summary>Read once: paints ask for it, and nothing here raises a change of it.</summary>
    private static readonly Lazy<int> ScreenDpiOnce = new(() =>
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
        catch (Exception)
        {
            return 96;
        }
    });

    private static string[] Candidates(string language) => language switch
    {
        "zh-CN" => ["Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC"],
        "zh-TW" => ["Microsoft JhengHei UI", "Microsoft JhengHei", "Noto Sans CJK TC"],
        "ja" => ["Yu Gothic UI", "Meiryo UI", "Noto Sans CJK JP"],
        "ko" => ["Malgun Gothic", "Noto Sans CJK KR"],
        "th" or "km" or "my" => ["Leelawadee UI", "Myanmar Text", "Noto Sans"],
        "bn" or "ur" => ["Nirmala UI", "Segoe UI", "Noto Sans"],
        _ => ["Segoe UI", "Noto Sans", "DejaVu Sans"],
    };

    /// <summary>
    /// Picks FamilyName for the process language; runs once at start, before any window is built.
    /// </summary>
    public static void ApplyDefaults()
    {
        using var installed = new InstalledFontCollection();
        var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        FamilyName = Candidates(L.Language).FirstOrDefault(names.Contains)
            ?? SystemFonts.MessageBoxFont.FontFamily.Name;
    }

    /// <summary>
    /// Sets FamilyName on a control tree that was built at initialDpi, scaling the font sizes to the
    /// DPI the control shows at now.
    /// </summary>
    public static void Apply(Control root, int initialDpi)
    {
        var scale = initialDpi > 0 ? ScreenDpi / (float)initialDpi : 1f;
        void Visit(Control control)
        {
            // Children first: each still reads the font it was built with, inherited or its own.
            foreach (Control child in control.Controls)
                Visit(child);
            var font = control.Font;
            if (font.FontFamily.Name != FamilyName || Math.Abs(scale - 1f) > 0.01f)
                control.Font = new Font(FamilyName, font.Size * scale, font.Style);
        }
        Visit(root);
    }
}
