/*
 * Provides the launcher's icon and logo from embedded resources, and updates existing Windows
 * shortcuts that launch this executable so they use the icon file shipped in the Assets folder.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelbeFen;
internal static class ApplicationBranding
{
    /// <summary>
    /// Icon file expected under Assets next to the executable; shortcuts point their icon at this
    /// file.
    /// </summary>
    internal const string IconFileName = "DrameVik-70981243.ico";
    internal static System.Drawing.Icon LoadIcon()
    {
        // A missing resource throws rather than returning null, so callers can rely on a non-null
        // icon.
        using var stream = typeof(ApplicationBranding).Assembly.GetManifestResourceStream("BelbeFen.ApplicationIcon") ?? throw new InvalidOperationException("Application icon missing");
        using var resource = new System.Drawing.Icon(stream, 48, 48);
        // The clone is returned so the caller's icon does not depend on the stream and resource
        // disposed when the method exits.
        return (System.Drawing.Icon)resource.Clone();
    }
    internal static Image LoadLogo()
    {
        using var stream = typeof(ApplicationBranding).Assembly.GetManifestResourceStream("BelbeFen.BrandLogo") ?? throw new InvalidOperationException("Application logo missing");
        using var resource = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the image from the stream, which GDI+ would otherwise
        // need to keep open for the image's lifetime.
        return new Bitmap(resource);
    }
    internal static void RefreshShortcuts()
    {
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", IconFileName);
        // Does nothing when the icon file was not deployed, so shortcuts are never pointed at a
        // missing file.
        if (!File.Exists(icon)) return;
        var executable = Path.GetFullPath(Application.ExecutablePath);
        RefreshShortcutDirectories(executable, icon, [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar")
        ]);
    }
    /// <summary>
    /// Uses the WScript.Shell COM object late-bound to read and rewrite .lnk files; missing COM
    /// support or any failure ends the method quietly.
    /// </summary>
    internal static void RefreshShortcutDirectories(string executable, string icon, string[] directories)
    {
        object? shell = null;
        var refreshed = false;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            shell = Activator.CreateInstance(shellType);
            if (shell is null) return;
            // Missing folders are dropped, and a folder listed twice in different case is scanned
            // once.
            var folders = directories.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                // Only top-level shortcuts whose file name contains "Beet" are considered.
                var shortcutPaths = Directory.EnumerateFiles(folder, "*Beet*.lnk", SearchOption.TopDirectoryOnly);
                foreach (var shortcutPath in shortcutPaths)
                {
                    object? shortcut = null;
                    try
                    {
                        dynamic shellDynamic = shell;
                        shortcut = shellDynamic.CreateShortcut(shortcutPath);
                        dynamic shortcutDynamic = shortcut;
                        string target = shortcutDynamic.TargetPath;
                        // Shortcuts with no target, or whose target resolves to a different
                        // program, are left untouched.
                        if (string.IsNullOrWhiteSpace(target) || !string.Equals(Path.GetFullPath(target), executable, StringComparison.OrdinalIgnoreCase)) continue;
                        string current = shortcutDynamic.IconLocation;
                        // Skips shortcuts already pointing at the icon file with index 0, so
                        // unchanged shortcuts are not rewritten.
                        if (string.Equals(current, icon + ",0", StringComparison.OrdinalIgnoreCase)) continue;
                        shortcutDynamic.IconLocation = icon + ",0";
                        shortcutDynamic.Save();
                        // SHCNE_UPDATEITEM with SHCNF_PATHW tells the shell this shortcut changed
                        // so Explorer redraws its icon.
                        SHChangeNotify(0x00002000, 0x0005, shortcutPath, IntPtr.Zero);
                        refreshed = true;
                    }
                    catch { }
                    finally
                    {
                        // Each shortcut COM object is released right after use rather than left
                        // for the garbage collector.
                        if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.ReleaseComObject(shortcut);
                    }
                }
            }
            // SHCNE_ASSOCCHANGED is sent once, only after at least one shortcut was rewritten, to
            // make the shell refresh its icon cache.
            if (refreshed) SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
        }
        catch { }
        finally
        {
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string? item1, IntPtr item2);
}
