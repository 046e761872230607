/*
 * Wipes the launcher's local data through a second run of the same executable. Start leaves a
 * marker file and launches a helper with this process's id. Given the helper arguments, TryRun
 * waits for the old process, takes the single-instance lock, deletes the data roots with retries,
 * removes the marker and restarts the launcher. ResumePending relaunches the helper with id 0, so
 * it skips the wait.
 */
namespace BelbeFen;

// The reset runs in a helper process once the current process has exited.
internal static class LauncherReset
{
    /// <summary>
    /// The marker path is the root path string with a suffix appended.
    /// </summary>
    private static string Marker => LauncherDataPaths.RootDirectory + ".reset-pending";
    internal static bool IsPending => File.Exists(Marker);

    internal static void Start()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
        // The marker is written before the helper starts, because TryRun does nothing unless it
        // exists.
        File.WriteAllText(Marker, "reset");
        try
        {
            LaunchHelper(Environment.ProcessId);
        }
        catch
        {
            // If the helper cannot start, the marker is removed so no reset stays pending, and the
            // error is rethrown to the caller.
            File.Delete(Marker);
            throw;
        }
    }

    internal static void ResumePending() => LaunchHelper(0);

    private static void LaunchHelper(int pid)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        startInfo.ArgumentList.Add("--reset-local-data");
        // The second argument is the process id to wait for; 0 means there is no process to wait
        // on.
        startInfo.ArgumentList.Add(pid.ToString());
        if (System.Diagnostics.Process.Start(startInfo) == null)
        {
            throw new IOException("Could not start reset helper");
        }
    }

    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--reset-local-data") return false;
        // This returns true even when no reset runs, so the arguments count as handled; a missing
        // marker or an unparsable or negative id means nothing is done.
        if (!IsPending || !int.TryParse(args[1], out var pid) || pid < 0) return true;
        ApplicationConfiguration.Initialize();
        var title = L.T("Reset Launcher");
        var message = L.T("Reset failed. Close running games and retry.");
        try
        {
            if (pid > 0)
            {
                // Waits up to 60 seconds for the old launcher to exit, asking every 300 ms as the
                // updater does: Mono's WaitForExit answers false at once for a process that is not
                // its child. ArgumentException means that process is already gone, which counts as exited.
                for (var waited = 0; ; waited += 300)
                {
                    try { using var p = System.Diagnostics.Process.GetProcessById(pid); if (p.HasExited) break; }
                    catch (ArgumentException) { break; }
                    if (waited >= 60000) throw new IOException("Launcher did not exit");
                    Thread.Sleep(300);
                }
            }
            // Holding the single-instance lock confirms that no other launcher is using the data
            // before anything is deleted.
            using (var single = LauncherSingleInstance.TryAcquire([]))
            {
                if (!single.IsPrimary) throw new IOException("Launcher is still running");
                var roots = new List<string> { LauncherDataPaths.RootDirectory };
                // In staging, two more staging folders under the roaming and local application
                // data directories are wiped too.
                if (LauncherDataPaths.EnvironmentName == "staging")
                {
                    roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen", "staging"));
                    roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Launcher", "staging"));
                }
                foreach (var root in roots)
                {
                    // Each root gets up to ten delete attempts 500 ms apart; the IOException from
                    // the tenth attempt escapes to the message box.
                    for (var attempt = 0; ; attempt++)
                    {
                        try { LauncherDataPaths.DeleteTree(root, root); break; }
                        catch (IOException) when (attempt < 9) { Thread.Sleep(500); }
                    }
                }
                // The marker is deleted only after every root is gone, so a failure leaves
                // IsPending true.
                File.Delete(Marker);
            }
            // A fresh launcher is started without arguments only when the reset succeeded.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            // Any failure, including the wait timeout or a still-running launcher, is shown to the
            // user, and the launcher is not restarted.
            MessageBox.Show(message + "\n\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return true;
    }
}
