/*
 * Keeps to one launcher instance per environment name by using a named mutex and a named
 * auto-reset event in the session-local namespace. TryAcquire creates both handles. The process
 * that created the mutex becomes primary and runs a background thread that waits on the event and
 * brings the registered main window forward. A secondary instance calls SignalExistingInstance,
 * which sets the event and also looks for the other process's window by executable name and title
 * so it can focus it directly. Dispose stops the listener through a manual-reset shutdown event,
 * releases the mutex if this instance is primary, and then disposes all handles.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using WinForms = System.Windows.Forms;

namespace BelbeFen;

internal sealed class LauncherSingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix places the kernel object names in the current session's namespace.
    /// </summary>
    private const string ScopePrefix = @"Local\GalriVan.";
    /// <summary>
    /// ShowWindow command that restores a minimized window.
    /// </summary>
    private const int SwRestore = 9;

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activationEvent;
    /// <summary>
    /// Manual reset, so once Dispose sets it, it stays signaled for the listener's WaitAny.
    /// </summary>
    private readonly EventWaitHandle _shutdownEvent = new(false, EventResetMode.ManualReset);
    private readonly Thread? _listenerThread;

    /// <summary>
    /// Written by RegisterMainWindow and read on the listener thread. Activation requests that
    /// arrive while it is null are dropped.
    /// </summary>
    private WinForms.Form? _mainWindow;
    private bool _disposed;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Only the primary starts the listener. A background thread does not keep the process alive on
    /// exit.
    /// </summary>
    private LauncherSingleInstance(Mutex mutex, EventWaitHandle activationEvent, bool isPrimary)
    {
        _mutex = mutex;
        _activationEvent = activationEvent;
        IsPrimary = isPrimary;

        if (isPrimary)
        {
            _listenerThread = new Thread(ListenForActivationRequests)
            {
                IsBackground = true,
                Name = "GalriVanSingleInstance"
            };
            _listenerThread.Start();
        }
    }

    public bool IsPrimary { get; }

    /// <summary>
    /// Example: an environment name of " My Env" is trimmed and lowercased, then sanitized to
    /// "my_env". This gives the names ScopePrefix + "my_env.Mutex" and ScopePrefix +
    /// "my_env.Activate".
    /// </summary>
    public static LauncherSingleInstance? TryAcquire(string[] args)
    {
        var environment = SanitizeNamePart(LauncherDataPaths.EnvironmentName);
        var scope = ScopePrefix + environment;
        // initiallyOwned gives ownership only when this call creates the mutex. When createdNew is
        // false, another process holds it and this instance becomes secondary without owning it.
        var mutex = new Mutex(true, scope + ".Mutex", out var createdNew);
        // Both processes open the same named event, so the secondary's Set wakes the primary's
        // wait. Auto-reset means each Set releases one wait.
        var activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, scope + ".Activate");
        return new LauncherSingleInstance(mutex, activationEvent, createdNew);
    }

    public void RegisterMainWindow(WinForms.Form form)
    {
        _mainWindow = form;
    }

    /// <summary>
    /// Does nothing in the primary. In a secondary it signals the event and also focuses the other
    /// window directly.
    /// </summary>
    public void SignalExistingInstance()
    {
        if (IsPrimary)
            return;

        try
        {
            _activationEvent.Set();
        }
        catch
        {
        }

        TryActivateExistingProcessWindow();
    }

    private void ListenForActivationRequests()
    {
        // WaitAny reports the lowest signaled index, so the activation event is 0 and the shutdown
        // event is 1.
        var handles = new WaitHandle[] { _activationEvent, _shutdownEvent };
        while (!_disposed)
        {
            int index;
            try
            {
                index = WaitHandle.WaitAny(handles);
            }
            catch (ObjectDisposedException)
            {
                // Handles that are disposed while waiting end the loop instead of crashing the
                // thread.
                break;
            }

            if (index == 1)
                break;

            ActivateRegisteredWindow();
        }
    }

    private void ActivateRegisteredWindow()
    {
        // Takes a snapshot of the field so the null and disposed checks apply to the same form
        // that is then used.
        var form = _mainWindow;
        if (form is null || form.IsDisposed)
            return;

        try
        {
            // The listener thread is not the UI thread. BeginInvoke queues the restore without
            // blocking, so the listener goes straight back to waiting.
            if (form.InvokeRequired)
            {
                form.BeginInvoke(() => RestoreAndActivate(form));
                return;
            }

            RestoreAndActivate(form);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows a hidden form, puts it back on the taskbar, and un-minimizes it. Then it uses Win32
    /// restore and foreground calls and the WinForms activate calls. The Handle is touched only
    /// when it already exists, because reading it would otherwise create one.
    /// </summary>
    private static void RestoreAndActivate(WinForms.Form form)
    {
        if (form.IsDisposed)
            return;

        if (!form.Visible)
            form.Show();

        form.ShowInTaskbar = true;

        if (form.WindowState == WinForms.FormWindowState.Minimized)
            form.WindowState = WinForms.FormWindowState.Normal;

        if (form.IsHandleCreated)
        {
            ShowWindow(form.Handle, SwRestore);
            SetForegroundWindow(form.Handle);
        }

        form.BringToFront();
        form.Activate();
    }

    /// <summary>
    /// Focuses the first other process with the same executable name whose main window title starts
    /// with the launcher's title prefix. Processes without a main window are skipped, and all
    /// errors are swallowed.
    /// </summary>
    private static void TryActivateExistingProcessWindow()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            var processName = string.IsNullOrWhiteSpace(processPath)
                ? string.Empty
                : Path.GetFileNameWithoutExtension(processPath);

            if (string.IsNullOrWhiteSpace(processName))
                return;

            var currentId = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Disposes each Process object returned by the lookup as the loop reaches it.
                using (process)
                {
                    if (process.Id == currentId)
                        continue;

                    var handle = process.MainWindowHandle;
                    if (handle == IntPtr.Zero)
                        continue;

                    var title = process.MainWindowTitle ?? string.Empty;
                    if (!title.StartsWith("DrameVik Launcher", StringComparison.OrdinalIgnoreCase))
                        continue;

                    ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                    return;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: args ["--Environment= staging "] gives "staging", because the prefix match ignores
    /// case and the value is trimmed. An empty value moves on to later args. Next comes the
    /// config's "environment" property, matched case-sensitively; a non-string value throws, is
    /// caught, and gives "default".
    /// </summary>
    internal static string ResolveEnvironmentName(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith("--environment=", StringComparison.OrdinalIgnoreCase))
            {
                var env = arg["--environment=".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(env))
                    return env;
            }
        }

        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelbeFen.game_config.json");
            if (stream is null)
                return "default";

            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.TryGetProperty("environment", out var envElement))
            {
                var env = envElement.GetString();
                if (!string.IsNullOrWhiteSpace(env))
                    return env;
            }
        }
        catch
        {
        }

        return "default";
    }

    /// <summary>
    /// Example: "Prod/EU 1" becomes "prod_eu_1". Input that is empty or all whitespace becomes
    /// "default". char.IsLetterOrDigit also keeps non-ASCII letters.
    /// </summary>
    private static string SanitizeNamePart(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');

        return sb.Length == 0 ? "default" : sb.ToString();
    }

    /// <summary>
    /// Runs once. It signals shutdown, waits up to 500 ms for the listener, releases the mutex if
    /// primary, and then disposes the handles. A listener still waiting at that point gets
    /// ObjectDisposedException and exits.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            _shutdownEvent.Set();
        }
        catch
        {
        }

        try
        {
            _listenerThread?.Join(500);
        }
        catch
        {
        }

        if (IsPrimary)
        {
            try
            {
                // ReleaseMutex succeeds only on the thread that acquired the mutex in TryAcquire.
                // A failure is swallowed, and Dispose of the mutex follows regardless.
                _mutex.ReleaseMutex();
            }
            catch
            {
            }
        }

        _shutdownEvent.Dispose();
        _activationEvent.Dispose();
        _mutex.Dispose();
    }
}
