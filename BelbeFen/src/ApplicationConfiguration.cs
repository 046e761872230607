namespace BelbeFen;

/// <summary>
/// What the .NET Windows Forms SDK generates as ApplicationConfiguration for newer targets; net48
/// has no generator, so the same start-up settings are made here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
