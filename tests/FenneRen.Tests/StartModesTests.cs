using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BelbeFen;
using Xunit;
using static FenneRen.Tests.Reach;

namespace FenneRen.Tests;

/// <summary>The launcher's start modes, each through Program.Main (the window ones under Xvfb).</summary>
[Collection("Windows")]
public class StartModesTests
{
    private static readonly string Exe = typeof(LauncherForm).Assembly.Location;

    // Every window runs on this one STA thread: under Mono a second UI thread's awaits do not come back to it.
    internal static readonly System.Collections.Concurrent.BlockingCollection<Action> UiJobs = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var jobs = new System.Collections.Concurrent.BlockingCollection<Action>();
        // Mono here, not user-interactive, ends every window at an exception on the UI thread. The WebView2 control
        // (no runtime here) throws each time it is painted: that one passes, and Mono shows a red cross in its place.
        Application.ThreadException += (_, e) => { if (!e.Exception.Message.StartsWith("BeginPaint")) { Console.WriteLine(e.Exception); Application.Exit(); } };
        var thread = new Thread(() =>
        {
            Stays = new Control();
            Stays.CreateControl();
            // A quit CloseWindows posted to a loop that had its own after all is taken before the next job runs.
            foreach (var job in jobs.GetConsumingEnumerable()) { Application.DoEvents(); job(); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>
    /// Closes every window on the UI thread, one at a time, the last opened (a dialog) first, so a dialog's own loop
    /// has ended before its owner closes, until the job that ran them has ended, so the next window test's job can
    /// run on the thread.
    /// </summary>
    internal static bool CloseWindows(ManualResetEventSlim ended)
    {
        var windowless = 0;
        for (var i = 0; i < 200; i++)
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault() is { } any)
                try { any.BeginInvoke(new Action(() => Application.OpenForms.Cast<Form>().Last().Close())); }
                catch (InvalidOperationException) { }
            // Under Mono the quit message a closing main window posts to itself is lost when its X11 driver reads the
            // window's destruction first (it reads X events before posted messages): the loop then runs on with no
            // window. A second after the last window, a quit posted to a window that stays ends it, if that loop is
            // still the one running.
            else if (++windowless == 10)
                Stays!.BeginInvoke(new Action(() => { if (!ended.IsSet) PostQuit(Stays.Handle); }));
            if (ended.Wait(100)) return true;
        }
        return false;
    }

    /// <summary>A window on the UI thread that stays open for the whole run.</summary>
    private static Control? Stays;

    /// <summary>Posts WM_QUIT to a window through Mono's own (non-public) message poster.</summary>
    private static void PostQuit(IntPtr window)
    {
        var post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
        post.Invoke(null, [window, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x12), IntPtr.Zero, IntPtr.Zero]);
    }

    /// <summary>Runs Program.Main on the UI thread, waits for a form of type T and reads it on its thread, then closes it.</summary>
    private static TResult RunWindow<T, TResult>(string[] args, Func<T, bool> ready, Func<T, TResult> read) where T : Form
    {
        Exception? failed = null;
        var done = new ManualResetEventSlim();
        UiJobs.Add(() => { try { typeof(LauncherForm).Assembly.EntryPoint!.Invoke(null, [args]); } catch (Exception ex) { failed = ex; } finally { done.Set(); } });
        try
        {
            for (var i = 0; i < 300; i++)
            {
                Thread.Sleep(100);
                var form = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (form != null && form.IsHandleCreated && (bool)form.Invoke(new Func<bool>(() => ready(form))))
                    return (TResult)form.Invoke(new Func<TResult>(() => read(form)));
            }
            throw new TimeoutException(typeof(T).Name + " did not show " + failed);
        }
        finally { Assert.True(CloseWindows(done), "the window did not close"); }
    }

    private static bool PanelVisible(LauncherForm form, string field) =>
        ((Control)Get(form, field)!).Visible;

    [Fact]
    public void No_arguments_opens_the_window_on_the_sign_in_panel_when_the_session_check_fails()
    {
        // No backend answers at the configured address, so the session check fails.
        var title = RunWindow<LauncherForm, string>([], form => PanelVisible(form, "_pnlVerify"), form => form.Text);
        Assert.Contains(" v", title);
    }

    [Fact]
    public void Preview_update_shows_the_updater_window_alone()
    {
        var text = RunWindow<Form, string>(["--preview-update", "--preview-error"], form => form.Visible, form => form.GetType().Name);
        Assert.Equal("UpdaterForm", text);
        Assert.Empty(Application.OpenForms.OfType<LauncherForm>());
    }

    private static Process Start(string args, string dataHome)
    {
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info)!;
    }

    [Fact]
    public void Verify_middleware_exits_0_without_a_window()
    {
        using var process = Start("--verify-middleware", Path.GetTempPath());
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Reset_local_data_deletes_this_environments_data_and_starts_the_launcher_again(bool launcherRunning)
    {
        // Mono reads LocalApplicationData from XDG_DATA_HOME; the environment is "dev" (no game_config.json embedded).
        var dataHome = Path.Combine(Path.GetTempPath(), "reset-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(dataHome, "DrameVik", "Environments", "dev");
        var other = Path.Combine(dataHome, "DrameVik", "Environments", "production");
        Directory.CreateDirectory(Path.Combine(root, "ApplicationData", "FenneRen"));
        Directory.CreateDirectory(other);
        File.WriteAllText(root + ".reset-pending", "reset");
        var before = Process.GetProcesses().Select(p => p.Id).ToHashSet();
        // The launcher the reset waits for: a process that ends a moment later, or none (pid 0).
        using var launcher = launcherRunning ? Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }) : null;
        try
        {
            using var process = Start($"--reset-local-data {launcher?.Id ?? 0}", dataHome);
            Assert.True(process.WaitForExit(60000));
            Assert.True(launcher?.HasExited ?? true);
            Assert.False(Directory.Exists(root));
            Assert.False(File.Exists(root + ".reset-pending"));
            Assert.True(Directory.Exists(other));
            // The launcher started again: a new process whose environment names this data folder.
            Process? again = null;
            for (var i = 0; i < 100 && again == null; i++, Thread.Sleep(100))
                again = Process.GetProcesses().FirstOrDefault(p => !before.Contains(p.Id) && EnvironOf(p).Contains(dataHome));
            Assert.NotNull(again);
            again!.Kill();
            again.WaitForExit();
        }
        finally { try { Directory.Delete(dataHome, true); } catch (IOException) { } }
    }

    private static string EnvironOf(Process process)
    {
        try { return File.ReadAllText($"/proc/{process.Id}/environ"); }
        catch (Exception) { return ""; }
    }
}
