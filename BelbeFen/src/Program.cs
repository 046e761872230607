/*
 * Entry point that handles one-shot command-line modes first, then an environment check and any
 * pending reset, and then makes sure only one launcher runs before it starts the WinForms message
 * loop on the main form.
 */
using System.Reflection;
using System.Windows.Forms;

namespace BelbeFen;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // --verify-middleware loads the referenced FenneRen.Middleware assembly and sets exit code
        // 0 only if the loaded full name, version included, matches the reference; Single throws
        // if there is no such reference.
        if (args.Length == 1 && args[0] == "--verify-middleware")
        {
            var referenced = typeof(Program).Assembly.GetReferencedAssemblies()
                .Single(a => a.Name == "FenneRen.Middleware");
            Environment.ExitCode = Assembly.Load(referenced).GetName().FullName == referenced.FullName ? 0 : 1;
            return;
        }
        if (LauncherReset.TryRun(args)) return;
        if (LauncherUpdaterHost.TryRunFromArgs(args)) return;

        try
        {
            // A nonzero result ends the process after a short pause, and any exception from the
            // check is swallowed so startup goes on.
            if (NativeMethods.CheckEnvironment() != 0)
            {
                Thread.Sleep(1500);
                return;
            }
        }
        catch
        {
        }

        if (LauncherReset.IsPending) { LauncherReset.ResumePending(); return; }

        LauncherUpdaterHost.CleanupOldHosts();
        // The using disposes the single-instance handle when Main returns, which is after
        // Application.Run ends.
        using var singleInstance = LauncherSingleInstance.TryAcquire(args);
        if (!singleInstance.IsPrimary)
        {
            Logger.Info("[Lifecycle] Second launcher instance detected; activating existing instance.");
            singleInstance.SignalExistingInstance();
            return;
        }

        ApplicationConfiguration.Initialize();
        UiTypography.ApplyDefaults();
        var form = new LauncherForm();
        singleInstance.RegisterMainWindow(form);
        Application.Run(form);
    }
}
