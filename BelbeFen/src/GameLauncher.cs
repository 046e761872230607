/*
 * Starts a game for a launcher and tears it down again, either as a native executable or as a web
 * game. A web game is served from a local HTTP listener and shown in a WebView2 window on the UI
 * thread of the first open form. LaunchAsync checks the configuration, starts the optional bridge
 * helper, then dispatches on the configured type. For web games, StartHttpServer binds the first
 * free loopback port in a ten-port range and serves files from disk or from an in-memory
 * dictionary, and routes one special path to an audio callback. OpenGameWindow then builds the
 * form and navigates once WebView2 is ready. Dispose runs once and stops the window, listener,
 * bridge and native process in that order before invoking the stop callback; a user closing the
 * game window also triggers Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelbeFen
{
    /// <summary>
    /// Owns every process, listener and window it creates. Dispose sets a flag that nothing clears,
    /// so after disposal the window close handler and any further Dispose call do nothing.
    /// </summary>
    public sealed class GameLauncher : IDisposable
    {
        /// <summary>
        /// Compared with an exception's HResult in IsGameWebViewInitializationAbort so that this
        /// code counts as an aborted WebView2 start rather than a failure; unchecked lets the
        /// high-bit hex literal be stored as a negative int.
        /// </summary>
        const int WebViewOperationAbortedHResult = unchecked((int)0x80004004);
        /// <summary>
        /// Extra browser arguments for the shared game WebView2 environment, letting the page start
        /// audio without a user click.
        /// </summary>
        const string GameWebViewBrowserArguments = "--autoplay-policy=no-user-gesture-required";
        /// <summary>
        /// Request path (slashes trimmed, case ignored) that both static handlers divert to
        /// HandleLauncherAudioRequest instead of a file lookup.
        /// </summary>
        const string LauncherAudioEndpoint = "__launcher_audio";
        readonly LaunchConfig _cfg;
        readonly string? _displayTitle;
        readonly int _gameId;
        readonly Action<string> _log;
        readonly Action? _onStopped;
        /// <summary>
        /// When non-null, web content is looked up in this dictionary by forward-slash relative
        /// keys instead of on disk, and the web folder is normalized as a key prefix rather than
        /// resolved to a directory.
        /// </summary>
        readonly IReadOnlyDictionary<string, byte[]>? _memoryFiles;
        /// <summary>
        /// Kept as a full path, or null when blank or whitespace; GameDir falls back to the "game"
        /// folder beside the executable when it is null.
        /// </summary>
        readonly string? _contentRoot;
        readonly Action<GameLauncherAudioRequest>? _onAudioRequest;
        /// <summary>
        /// Set by StartBridge and stopped, with its process tree, in Dispose.
        /// </summary>
        Process? _bridgeProcess;
        Process? _nativeProcess;
        /// <summary>
        /// Assigned only after a successful Start in StartHttpServer; stopping it in Dispose ends
        /// the serve loop.
        /// </summary>
        HttpListener? _httpListener;
        /// <summary>
        /// Read and written only under _gameWindowGate, because the UI thread sets it while other
        /// threads read or take it.
        /// </summary>
        Form? _gameWindow;
        /// <summary>
        /// Created on the first InitializeWebViewAsync call and reused by later calls on this
        /// instance.
        /// </summary>
        CoreWebView2Environment? _gameWebViewEnvironment;
        /// <summary>
        /// Starts as the configured port and is overwritten with the port StartHttpServer actually
        /// bound, which LaunchWebAsync then puts into the page URL.
        /// </summary>
        int _webPort;
        /// <summary>
        /// Set once in Dispose; the window's close handler and the window creation step check it to
        /// skip work after teardown.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Makes the check-and-set in Dispose atomic, so concurrent callers such as StopAsync and
        /// the window close handler run teardown only once.
        /// </summary>
        readonly object _disposeGate = new();
        readonly object _gameWindowGate = new();
        /// <summary>
        /// Property names are matched without regard to case, so the page's JSON keys bind to the
        /// request type's properties whatever their casing.
        /// </summary>
        static readonly JsonSerializerOptions LauncherAudioJson = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Only stores its arguments; nothing is started until LaunchAsync. A blank contentRoot is
        /// stored as null.
        /// </summary>
        public GameLauncher(LaunchConfig cfg, int gameId, Action<string> log, Action? onStopped = null,
            IReadOnlyDictionary<string, byte[]>? memoryFiles = null, string? contentRoot = null, Action<GameLauncherAudioRequest>? onAudioRequest = null,
            string? displayTitle = null)
        {
            _cfg = cfg;
            _displayTitle = displayTitle;
            _gameId = gameId;
            _log = log;
            _onStopped = onStopped;
            _memoryFiles = memoryFiles;
            _contentRoot = string.IsNullOrWhiteSpace(contentRoot) ? null : Path.GetFullPath(contentRoot);
            _onAudioRequest = onAudioRequest;
            _webPort = cfg.WebPort;
        }

        public async Task<bool> LaunchAsync(CancellationToken cancellationToken = default)
        {
            // The configuration can disable launching entirely; that counts as a failed launch,
            // not an exception.
            if (!_cfg.Enabled) { _log($"[ERROR] [AutoLaunch] Disabled by launch_config.json"); return false; }
            // Cancellation before any work throws; later cancellation points return false instead.
            cancellationToken.ThrowIfCancellationRequested();

            // The bridge must be running before either kind of game starts. A cancel after it has
            // started returns false without stopping it, leaving cleanup to Dispose.
            if (!StartBridge()) return false;
            if (cancellationToken.IsCancellationRequested) return false;

            // The type is compared case-sensitively, so a value such as "Web" falls through to the
            // unknown-type error.
            if (_cfg.Type == "web") return await LaunchWebAsync(cancellationToken);
            if (_cfg.Type == "native") return LaunchNative();

            _log($"[ERROR] [AutoLaunch] Unknown launch type: {_cfg.Type}");
            return false;
        }

        /// <summary>
        /// The start of a game on a shared runtime, run off the UI thread; the caller waits for its
        /// window and connect port afterwards.
        /// </summary>
        public Task<bool> LaunchAndWaitForConnectAsync() => LaunchAsync();

        /// <summary>Stops the launch (window, server, bridge and game) off the calling thread.</summary>
        public Task StopAsync() => Task.Run(Dispose);

        /// <summary>
        /// Posts a simulated gift preset (JSON) to the web game's page as a web message; a launch
        /// without a game window has no page to take it, which is logged.
        /// </summary>
        public void SendGiftPresetEvent(string json)
        {
            // The field is copied under the lock, then used outside it; the window may still close
            // afterwards, which the IsDisposed check and the try on the UI thread allow for.
            Form? window;
            lock (_gameWindowGate)
                window = _gameWindow;
            // Finds the first WebView2 among the form's direct child controls, which is the one
            // OpenGameWindow adds.
            var view = window?.Controls.OfType<WebView2>().FirstOrDefault();
            if (window is null || view is null || window.IsDisposed)
            {
                _log("[Game] No game window to take the gift preset.");
                return;
            }
            // Posting is marshalled to the window's UI thread. CoreWebView2 is null until
            // initialization completes, so a call made before then posts nothing and logs nothing.
            window.BeginInvoke(() =>
            {
                try { view.CoreWebView2?.PostWebMessageAsJson(json); }
                catch (Exception ex) { _log($"[ERROR] [Game] Gift preset not sent: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Returns one snapshot per owned process; a process that was never started reports
        /// present=false.
        /// </summary>
        internal object GetProcessDiagnostics() => new
        {
            bridge = ProcessSnapshot(_bridgeProcess),
            native = ProcessSnapshot(_nativeProcess),
        };

        /// <summary>
        /// Also true when no native process was started, for example during a web launch.
        /// </summary>
        internal bool NativeProcessExited => _nativeProcess is null || _nativeProcess.HasExited;

        /// <summary>
        /// False whenever no native process is running; otherwise the check is made by that
        /// process's id.
        /// </summary>
        internal bool NativeWindowVisible =>
            _nativeProcess is not null && !_nativeProcess.HasExited && NativeGameWindow.IsVisible(_nativeProcess.Id);

        bool StartBridge()
        {
            // An empty bridge setting means no bridge is needed, and that counts as success.
            if (string.IsNullOrEmpty(_cfg.BridgeExe)) return true;

            var bridgePath = ResolveBridgePath(_cfg.BridgeExe);
            // A missing file is recorded as a problem and stops the launch before any process is
            // touched.
            if (!File.Exists(bridgePath))
            {
                Logger.Problem(
                    "bridge_missing",
                    "[AutoLaunch] Required Bridge is missing; game start stopped. Repair or reinstall Launcher.",
                    data: new { gameId = _gameId, bridge = Path.GetFileName(bridgePath), role = "launcher/bridge", configuredPort = _cfg.BridgePort },
                    notifyOperator: false);
                _log($"[AutoLaunch] Cannot start: required Bridge is missing. Repair or reinstall Launcher.");
                return false;
            }

            try
            {
                // Ends bridges still running from the same executable path before a new one is
                // started on the configured port.
                KillStaleBridgeProcesses(bridgePath);
                // The arguments carry the bridge port and game id; redirecting output requires
                // UseShellExecute to be false.
                _bridgeProcess = Process.Start(new ProcessStartInfo(bridgePath)
                {
                    Arguments = $"--port {_cfg.BridgePort} --game-id {_gameId}",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(bridgePath) ?? AppContext.BaseDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                _log($"[AutoLaunch] Bridge started (port {_cfg.BridgePort})");
                if (_bridgeProcess is not null)
                {
                    // Each non-blank stdout line goes to the log unchanged, while stderr lines are
                    // tagged as bridge errors.
                    _bridgeProcess.OutputDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                            _log(e.Data);
                    };
                    _bridgeProcess.ErrorDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                            _log($"[ERROR] [Bridge] {e.Data}");
                    };
                    // Starts the asynchronous line readers; the handlers above are attached first
                    // so no early line is missed.
                    _bridgeProcess.BeginOutputReadLine();
                    _bridgeProcess.BeginErrorReadLine();

                    // Waits 200 ms. A bridge that exits within it is treated as a failed start,
                    // with its exit code in the message; one still running after the wait counts
                    // as started.
                    if (_bridgeProcess.WaitForExit(200))
                        throw new InvalidOperationException($"Bridge exited during startup (exit code {_bridgeProcess.ExitCode}).");
                    return true;
                }
                // A null result from Process.Start is sent down the same failure path as a crash.
                throw new InvalidOperationException("Bridge process was not created.");
            }
            catch (Exception ex)
            {
                // Every exception in the try, including the two thrown above, ends here: the
                // problem is recorded and the launch stops with false.
                Logger.Problem(
                    "bridge_start_failed",
                    "[AutoLaunch] Bridge could not start; game start stopped.",
                    ex,
                    new { gameId = _gameId, bridge = Path.GetFileName(bridgePath), port = _cfg.BridgePort },
                    notifyOperator: false);
                _log($"[AutoLaunch] Cannot start Bridge. Check the Launcher installation and Windows protection history.");
                return false;
            }
        }

        /// <summary>
        /// Matches running processes by name, then kills only those whose main module full path
        /// equals the resolved bridge path (case ignored), so bridges from other install folders
        /// keep running.
        /// </summary>
        void KillStaleBridgeProcesses(string bridgePath)
        {
            var expectedPath = Path.GetFullPath(bridgePath);
            foreach (var process in Process.GetProcessesByName("FenneRen.Bridge"))
            {
                try
                {
                    // Reading MainModule may throw for processes this one cannot inspect; the
                    // empty catch below skips them, and the finally disposes every handle.
                    var modulePath = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(modulePath)) continue;
                    if (!string.Equals(Path.GetFullPath(modulePath), expectedPath, StringComparison.OrdinalIgnoreCase)) continue;
                    if (process.HasExited) continue;

                    process.Kill();
                    // Waits up to 1.5 s for the killed process to exit before moving on; if it has
                    // not exited by then, the loop continues anyway.
                    process.WaitForExit(1500);
                    _log($"[AutoLaunch] Stale Bridge stopped: pid={process.Id}");
                }
                catch { }
                finally { process.Dispose(); }
            }
        }

        async Task<bool> LaunchWebAsync(CancellationToken cancellationToken)
        {
            // With in-memory files the web folder becomes a key prefix and no directory check is
            // made; otherwise it is resolved against GameDir and must exist.
            var root = _memoryFiles is null ? ResolvePath(_cfg.WebFolder) : NormalizeMemoryPath(_cfg.WebFolder);
            if (_memoryFiles is null && !Directory.Exists(root))
            {
                _log($"[ERROR] [AutoLaunch] Game folder not found: {root}");
                return false;
            }

            if (!StartHttpServer(root)) return false;

            // If cancelled during this delay, Task.Delay throws TaskCanceledException, which
            // propagates out of LaunchAsync rather than returning false.
            await Task.Delay(200, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return false;

            var url = $"http://127.0.0.1:{_webPort}/";
            return OpenGameWindow(url, cancellationToken);
        }

        bool StartHttpServer(string root)
        {
            // Tries up to ten ports. For WebPort 8080 that is 8080 through 8089, bound on the
            // loopback address only.
            for (var port = _cfg.WebPort; port < _cfg.WebPort + 10; port++)
            {
                var prefix = $"http://127.0.0.1:{port}/";
                var listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                try
                {
                    // Start throws when the prefix cannot be bound; the catch closes that listener
                    // and the loop tries the next port.
                    listener.Start();
                    _httpListener = listener;
                    _webPort = port;
                    // The serve loop is not awaited; it runs until the listener stops, which
                    // happens in Dispose.
                    if (_memoryFiles != null)
                        _ = ServeMemoryStaticAsync(root, _memoryFiles, listener, _onAudioRequest);
                    else
                        _ = ServeStaticAsync(root, listener, _onAudioRequest);
                    _log($"[AutoLaunch] HTTP server started at {prefix}");
                    return true;
                }
                catch (Exception ex)
                {
                    try { listener.Close(); } catch { }
                    _log($"[AutoLaunch] HTTP port {port} unavailable: {ex.Message}");
                }
            }

            _log($"[ERROR] [AutoLaunch] HTTP server failed: no free port in {_cfg.WebPort}-{_cfg.WebPort + 9}");
            return false;
        }

        bool OpenGameWindow(string url, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;
            var opened = false;
            // The first open form is used only to reach the UI thread; with no open form there is
            // no thread to run on, and the launch fails.
            var owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (owner is null || owner.IsDisposed) return false;

            void create()
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    // Falls back to 540 by 960 when the configured width or height is zero or
                    // negative.
                    var w = _cfg.WindowWidth > 0 ? _cfg.WindowWidth : 540;
                    var h = _cfg.WindowHeight > 0 ? _cfg.WindowHeight : 960;
                    var title = GetGameWindowTitle();

                    var form = new Form
                    {
                        Text = title,
                        ClientSize = new System.Drawing.Size(w, h),
                        StartPosition = FormStartPosition.CenterScreen,
                        BackColor = System.Drawing.Color.Black,
                        FormBorderStyle = FormBorderStyle.FixedSingle,
                        MaximizeBox = false
                    };

                    var wv = new WebView2 { Dock = DockStyle.Fill };
                    form.Controls.Add(wv);
                    // When Dispose closes the window, _disposed is already set and the handler
                    // returns. When the user closes it, the field is cleared and Dispose stops the
                    // server, bridge and game.
                    form.FormClosed += (_, _) =>
                    {
                        if (_disposed) return;
                        ClearGameWindowIfSame(form);
                        Dispose();
                    };
                    form.Show();
                    // WebView2 initialization is started but not awaited, so the window counts as
                    // opened before navigation has happened.
                    _ = InitializeWebViewAsync(form, wv, title, url, cancellationToken);
                    // If teardown or cancellation happened while the form was being shown, the
                    // form is not recorded and opened stays false.
                    if (_disposed || form.IsDisposed || cancellationToken.IsCancellationRequested) return;
                    SetGameWindow(form);
                    opened = true;
                    _log($"[AutoLaunch] Game window opened: {title}");
                }
                catch (Exception ex)
                {
                    _log($"[ERROR] [AutoLaunch] Game window failed: {ex.Message}");
                }
            }

            // Invoke blocks until create has run on the UI thread, so opened holds its result when
            // returned.
            if (owner.InvokeRequired) owner.Invoke(create);
            else create();
            return opened;
        }

        async Task InitializeWebViewAsync(Form form, WebView2 wv, string title, string url,
            CancellationToken cancellationToken)
        {
            try
            {
                // The environment is cached on this instance, so a later window from the same
                // launcher reuses it.
                _gameWebViewEnvironment ??= await CreateGameWebViewEnvironmentAsync();
                await wv.EnsureCoreWebView2Async(_gameWebViewEnvironment);
                // Rechecked after the awaits because the launch may have been cancelled or the
                // window closed meanwhile.
                if (cancellationToken.IsCancellationRequested || form.IsDisposed || wv.IsDisposed) return;

                void done()
                {
                    if (cancellationToken.IsCancellationRequested || form.IsDisposed || wv.IsDisposed || wv.CoreWebView2 == null) return;
                    form.Text = title;
                    // Both handlers put the fixed title back, so a page title change or a
                    // navigation never replaces the window caption.
                    wv.CoreWebView2.DocumentTitleChanged += (_, __) => UpdateGameWebViewTitle(form, title);
                    wv.CoreWebView2.SourceChanged += (_, __) => UpdateGameWebViewTitle(form, title);
                    wv.CoreWebView2.Navigate(url);
                }

                // Navigation and handler setup must happen on the form's thread; BeginInvoke
                // queues them without waiting.
                if (form.InvokeRequired) form.BeginInvoke(done);
                else done();
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex) when (IsGameWebViewInitializationAbort(ex, form, wv, cancellationToken))
            {
                // Reached when the filter finds cancellation, a disposed form or control, or the
                // aborted HRESULT. These are logged as plain notices, not errors.
                _log($"[AutoLaunch] WebView initialization aborted: {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                // Failures are reported only while the window still exists; one raised after it
                // closed is dropped.
                if (!form.IsDisposed)
                    _log($"[ERROR] [AutoLaunch] WebView initialization failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                if (!form.IsDisposed)
                    _log($"[ERROR] [AutoLaunch] WebView initialization failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Its result is cached in _gameWebViewEnvironment by InitializeWebViewAsync.
        /// </summary>
        static Task<CoreWebView2Environment> CreateGameWebViewEnvironmentAsync()
            => WebView2Runtime.CreateEnvironmentAsync("game_webview", GameWebViewBrowserArguments);

        /// <summary>
        /// Used as an exception filter: any exception raised after cancellation, or after the form
        /// or control was disposed, counts as an abort, so a shutdown race is not logged as an
        /// error.
        /// </summary>
        static bool IsGameWebViewInitializationAbort(Exception ex, Form form, WebView2 wv, CancellationToken cancellationToken)
            => cancellationToken.IsCancellationRequested ||
               form.IsDisposed ||
               wv.IsDisposed ||
               ex.HResult == WebViewOperationAbortedHResult;

        /// <summary>
        /// Priority: the trimmed display title, then the last segment of the web folder or native
        /// exe path, then "Game". For example, WebFolder "games/puzzle/" loses its trailing slash
        /// and gives "puzzle".
        /// </summary>
        string GetGameWindowTitle()
        {
            if (!string.IsNullOrWhiteSpace(_displayTitle))
                return _displayTitle.Trim();

            var source = _cfg.Type == "web" ? _cfg.WebFolder : _cfg.NativeExe;
            var folderName = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(folderName))
                return folderName;
            return "Game";
        }

        /// <summary>
        /// Set only by the error-4551 branch of LaunchNative, and null otherwise.
        /// </summary>
        internal string? StartupPolicyMessage { get; private set; }

        bool LaunchNative()
        {
            // Runtime placeholders are expanded first, then a relative path is resolved under
            // GameDir, and ".exe" is added when there is no extension.
            var exe = Path.GetFullPath(ResolveExePath(ExpandRuntimePaths(_cfg.NativeExe)));
            if (!File.Exists(exe)) { _log($"[ERROR] [AutoLaunch] Native exe not found: {exe}"); return false; }

            try
            {
                // Working dir: if not set, the folder of the exe itself
                var workingDir = !string.IsNullOrEmpty(_cfg.NativeWorkingDir)
                    ? ResolvePath(_cfg.NativeWorkingDir)
                    : Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory;

                // Plain arguments are used unless a template is configured, in which case they are
                // replaced by a response-file reference.
                var arguments = ExpandRuntimePaths(_cfg.NativeArgs);
                if (!string.IsNullOrEmpty(_cfg.NativeArgsTemplate))
                {
                    // A template needs a prepared shared runtime; without one the throw falls to
                    // the generic failure branch.
                    if (_cfg.PreparedRuntimeRoot is null)
                        throw new InvalidOperationException("Shared runtime was not prepared.");
                    var template = SharedRuntimePaths.Child(GameDir, _cfg.NativeArgsTemplate);
                    var argumentsFile = SharedRuntimePaths.Child(GameDir, ".dramevik-runtime.args");
                    // The expanded template is written without a byte-order mark, so the file
                    // begins with the first argument character; the process then gets "@" plus the
                    // quoted file path.
                    File.WriteAllText(argumentsFile, ExpandRuntimePaths(File.ReadAllText(template)), new UTF8Encoding(false));
                    arguments = "@\"" + argumentsFile + "\"";
                }

                // UseShellExecute is true here, so nothing is redirected. A null result from
                // Process.Start makes the method return false after logging.
                _nativeProcess = Process.Start(new ProcessStartInfo(exe)
                {
                    Arguments = arguments,
                    WorkingDirectory = workingDir,
                    UseShellExecute = true
                });

                _log($"[AutoLaunch] Game launched: {Path.GetFileName(exe)}");
                return _nativeProcess is not null;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 4551)
            {
                var executableName = Path.GetFileName(exe);
                Logger.Problem(
                    "native_launch_blocked_by_policy",
                    "[AutoLaunch] Windows application control blocked the game.",
                    ex,
                    new { gameId = _gameId, executable = executableName, type = _cfg.Type },
                    notifyOperator: false);
                // Error 4551 gets its own problem code and a message built from the system's text
                // for that code; every other failure takes the generic branch below.
                StartupPolicyMessage = executableName + " (Windows 4551): " + new System.ComponentModel.Win32Exception(4551).Message;
                _log($"[ERROR] {StartupPolicyMessage}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Problem(
                    "native_launch_failed",
                    "[AutoLaunch] Native game could not start.",
                    ex,
                    new { gameId = _gameId, executable = Path.GetFileName(exe), type = _cfg.Type },
                    notifyOperator: false);
                _log($"[AutoLaunch] Game process could not start. Diagnostics have been recorded.");
                return false;
            }
        }

        /// <summary>
        /// Accept loop: each request is handled on the thread pool, and GetContextAsync throws once
        /// the listener stops or closes, which ends the loop.
        /// </summary>
        static async Task ServeStaticAsync(
            string root,
            HttpListener listener,
            Action<GameLauncherAudioRequest>? onAudioRequest)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { break; }
                _ = Task.Run(() => HandleStaticRequest(root, ctx, onAudioRequest));
            }
        }

        /// <summary>
        /// Same accept loop as ServeStaticAsync, but each request is answered from the in-memory
        /// dictionary.
        /// </summary>
        static async Task ServeMemoryStaticAsync(string root, IReadOnlyDictionary<string, byte[]> files, HttpListener listener,
            Action<GameLauncherAudioRequest>? onAudioRequest)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { break; }
                _ = Task.Run(() => HandleMemoryStaticRequest(root, files, ctx, onAudioRequest));
            }
        }
        static void HandleMemoryStaticRequest(string root, IReadOnlyDictionary<string, byte[]> files, HttpListenerContext ctx,
            Action<GameLauncherAudioRequest>? onAudioRequest)
        {
            try
            {
                // AbsolutePath keeps percent escapes, so the path is unescaped here and
                // backslashes are turned into slashes before any check.
                var relative = ctx.Request.Url?.AbsolutePath.TrimStart('/') ?? string.Empty;
                relative = Uri.UnescapeDataString(relative).Replace('\\', '/').TrimStart('/');
                if (IsLauncherAudioRequest(relative))
                {
                    HandleLauncherAudioRequest(ctx, onAudioRequest);
                    return;
                }
                // An empty path serves the site root as index.html.
                if (string.IsNullOrEmpty(relative)) relative = "index.html";
                // A request whose path holds a parent-directory segment gets 403 before any
                // lookup.
                if (relative.Contains("../", StringComparison.Ordinal) || relative == "..")
                {
                    ctx.Response.StatusCode = 403; ctx.Response.Close(); return;
                }

                // Lookup order, taking root "web" and request "img/" as an example: "web/img/",
                // "web/img/index.html", "img/", "img/index.html". The first key found is served;
                // with an empty root the candidate is just the relative path.
                var candidate = string.IsNullOrWhiteSpace(root) ? relative : root.TrimEnd('/') + "/" + relative;
                if (!files.TryGetValue(candidate, out var data) &&
                    !files.TryGetValue(candidate.TrimEnd('/') + "/index.html", out data) &&
                    !files.TryGetValue(relative, out data) &&
                    !files.TryGetValue(relative.TrimEnd('/') + "/index.html", out data))
                {
                    ctx.Response.StatusCode = 404; ctx.Response.Close(); return;
                }

                ctx.Response.StatusCode = 200;
                // The content type comes from the request path's extension, not from the key that
                // matched.
                ctx.Response.ContentType = GetMimeType(relative);
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            }
            catch { }
            finally { try { ctx.Response.Close(); } catch { } }
        }

        /// <summary>
        /// Serves files from disk. After the textual parent-segment check, it also resolves the
        /// full path and requires it to lie under the root directory.
        /// </summary>
        static void HandleStaticRequest(string root, HttpListenerContext ctx,
            Action<GameLauncherAudioRequest>? onAudioRequest)
        {
            try
            {
                var relative = ctx.Request.Url?.AbsolutePath.TrimStart('/') ?? string.Empty;
                relative = Uri.UnescapeDataString(relative).Replace('\\', '/').TrimStart('/');
                if (IsLauncherAudioRequest(relative))
                {
                    HandleLauncherAudioRequest(ctx, onAudioRequest);
                    return;
                }

                if (string.IsNullOrEmpty(relative)) relative = "index.html";

                if (relative.Contains("../", StringComparison.Ordinal) || relative == "..")
                {
                    ctx.Response.StatusCode = 403;
                    ctx.Response.Close();
                    return;
                }

                var rootPath = Path.GetFullPath(root);
                // The trailing separator makes the prefix check match only inside the root: with
                // root C:\g\web, the path C:\g\web2\x fails against the prefix C:\g\web\.
                if (!rootPath.EndsWith(Path.DirectorySeparatorChar) && !rootPath.EndsWith(Path.AltDirectorySeparatorChar))
                    rootPath += Path.DirectorySeparatorChar;

                var filePath = Path.GetFullPath(Path.Combine(rootPath, relative));
                if (!filePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = 403;
                    ctx.Response.Close();
                    return;
                }

                // A directory request serves its index.html; if that file is absent, the request
                // gets 404.
                if (Directory.Exists(filePath))
                    filePath = Path.Combine(filePath, "index.html");

                if (!File.Exists(filePath))
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }

                var info = new FileInfo(filePath);
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = GetMimeType(filePath);
                ctx.Response.ContentLength64 = info.Length;
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                // Uses a 128 KB buffer with sequential-scan hinting; FileShare.Read lets other
                // readers open the file at the same time.
                using var input = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 128 * 1024,
                    FileOptions.SequentialScan);
                // Streams the file straight into the response after ContentLength64 has been set
                // from the file's length.
                input.CopyTo(ctx.Response.OutputStream);
            }
            catch { }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Trimming slashes lets "__launcher_audio/" match too, with case ignored.
        /// </summary>
        static bool IsLauncherAudioRequest(string requestPath)
            => string.Equals(requestPath.Trim('/'), LauncherAudioEndpoint, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Every reply carries CORS headers. An OPTIONS preflight gets 200, any method other than
        /// POST gets 405, and a body missing the action or slot gets 400. A valid request is passed
        /// to the callback and answered with 200.
        /// </summary>
        static void HandleLauncherAudioRequest(
            HttpListenerContext ctx,
            Action<GameLauncherAudioRequest>? onAudioRequest)
        {
            try
            {
                AddLauncherAudioHeaders(ctx);
                if (string.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    WriteLauncherAudioJson(ctx, 200, "{\"ok\":true}");
                    return;
                }
                if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    WriteLauncherAudioJson(ctx, 405, "{\"ok\":false,\"error\":\"method_not_allowed\"}");
                    return;
                }

                using var reader = new StreamReader(
                    ctx.Request.InputStream,
                    ctx.Request.ContentEncoding ?? Encoding.UTF8);
                // Malformed JSON throws here and lands in the catch below as a 500, not a 400.
                var request = JsonSerializer.Deserialize<GameLauncherAudioRequest>(reader.ReadToEnd(), LauncherAudioJson);
                if (request is null || string.IsNullOrWhiteSpace(request.NormalizedAction) || string.IsNullOrWhiteSpace(request.Slot))
                {
                    WriteLauncherAudioJson(ctx, 400, "{\"ok\":false,\"error\":\"invalid_audio_request\"}");
                    return;
                }

                // The callback runs on the thread-pool thread that handles this request, not on
                // the UI thread; a null callback still gets 200.
                onAudioRequest?.Invoke(request);
                WriteLauncherAudioJson(ctx, 200, "{\"ok\":true}");
            }
            catch
            {
                try
                {
                    AddLauncherAudioHeaders(ctx);
                    // A failure while writing this 500 reply is swallowed by the inner catch.
                    WriteLauncherAudioJson(ctx, 500, "{\"ok\":false,\"error\":\"launcher_audio_failed\"}");
                }
                catch { }
            }
        }

        static void AddLauncherAudioHeaders(HttpListenerContext ctx)
        {
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            ctx.Response.Headers["Access-Control-Allow-Headers"] = "content-type";
        }

        /// <summary>
        /// Sets the length before writing and closes the response itself, so each caller returns
        /// right after calling it.
        /// </summary>
        static void WriteLauncherAudioJson(HttpListenerContext ctx, int statusCode, string json)
        {
            var data = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = statusCode;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// The extension is lower-cased, so "Index.HTML" maps to text/html; any unlisted extension
        /// is served as application/octet-stream.
        /// </summary>
        static string GetMimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".mjs" or ".js" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            ".ogg" => "audio/ogg",
            ".wav" => "audio/wav",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            _ => "application/octet-stream"
        };

        /// <summary>
        /// The "game" folder next to the running executable, falling back to
        /// AppContext.BaseDirectory when the process path has no directory.
        /// </summary>
        static string DefaultGameDir =>
            Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "game");

        string GameDir => _contentRoot ?? DefaultGameDir;

        /// <summary>
        /// Passes the game directory and the prepared runtime root, which may be null, for
        /// placeholder expansion.
        /// </summary>
        string ExpandRuntimePaths(string value)
            => SharedRuntimePaths.Expand(value, GameDir, _cfg.PreparedRuntimeRoot);

        /// <summary>
        /// A relative path is resolved against GameDir and normalized, while a rooted path is
        /// returned unchanged. For example, "web" with contentRoot D:\c gives D:\c\web.
        /// </summary>
        string ResolvePath(string p) =>
            !Path.IsPathRooted(p) ? Path.GetFullPath(Path.Combine(GameDir, p)) : p;

        /// <summary>
        /// Example: ".\web\game" becomes "./web/game" and then "web/game". A blank input becomes an
        /// empty prefix, which the memory handler treats as no prefix at all.
        /// </summary>
        static string NormalizeMemoryPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p))
                return string.Empty;
            return p.Replace('\\', '/').Trim().TrimStart('.').TrimStart('/');
        }

        /// <summary>
        /// For example, "bin/run" resolves under GameDir to ...\bin\run.exe, while "bin/run.bat"
        /// keeps its extension.
        /// </summary>
        string ResolveExePath(string p)
        {
            var resolved = ResolvePath(p);
            return Path.HasExtension(resolved) ? resolved : resolved + ".exe";
        }

        /// <summary>
        /// Only the file name of the setting is used for the first four candidates: the bridge
        /// subfolder beside the executable and under the base directory, then the two folders
        /// themselves. The configured path resolved under GameDir comes last. If none exists, the
        /// first candidate is returned, so StartBridge reports that path as missing.
        /// </summary>
        string ResolveBridgePath(string p)
        {
            var configuredFile = Path.GetFileName(string.IsNullOrWhiteSpace(p)
                ? "FenneRen.Bridge.exe"
                : p);
            if (string.IsNullOrWhiteSpace(configuredFile))
                configuredFile = "FenneRen.Bridge.exe";
            if (!Path.HasExtension(configuredFile))
                configuredFile += ".exe";

            var baseDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, "bridge", configuredFile),
                Path.Combine(AppContext.BaseDirectory, "bridge", configuredFile),
                Path.Combine(baseDir, configuredFile),
                Path.Combine(AppContext.BaseDirectory, configuredFile),
                ResolveExePath(p)
            };

            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>
        /// Can be called from the window close handler on the UI thread or through StopAsync on the
        /// thread pool; the gate lets only the first call proceed.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeGate)
            {
                if (_disposed) return;
                _disposed = true;
            }

            CloseGameWindow();
            // Stopping the listener makes a pending GetContextAsync throw, which ends the serve
            // loop.
            try { _httpListener?.Stop(); _httpListener?.Close(); } catch { }
            StopOwnedProcess(_bridgeProcess, "bridge");
            StopOwnedProcess(_nativeProcess, "native game");
            // The stop callback runs last, after every owned resource has been told to stop, and
            // its exceptions are swallowed.
            try { _onStopped?.Invoke(); } catch { }
        }

        /// <summary>
        /// Kill(true) ends the whole process tree. Exit is then awaited in the background for up to
        /// 5 s, and only a failure is logged.
        /// </summary>
        static void StopOwnedProcess(Process? process, string role)
        {
            if (process is null) return;
            try
            {
                if (process.HasExited) return;
                // Forced tree termination can continue after Launcher cancellation
                // and Shutdown is allowed to exit. Observe that expected completion
                // without adding UI work or delaying the shared shutdown path.
                process.Kill(true);
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (!process.WaitForExit(5000))
                            Logger.Error($"[Game] {role} did not exit after termination (pid={process.Id}).");
                    }
                    catch (Exception observeEx)
                    {
                        Logger.Error($"[Game] Could not verify {role} shutdown: {observeEx.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"[Game] Could not stop {role}: {ex.Message}");
            }
        }

        void CloseGameWindow()
        {
            // The field is taken before closing, so the close handler's ClearGameWindowIfSame
            // finds nothing and the window is closed only once.
            var window = TakeGameWindow();
            if (window is null || window.IsDisposed) return;

            try
            {
                // Off the UI thread the close is queued with BeginInvoke and not awaited, so
                // Dispose continues without waiting for the window to go.
                if (window.InvokeRequired)
                {
                    window.BeginInvoke(() =>
                    {
                        try
                        {
                            if (!window.IsDisposed)
                                window.Close();
                        }
                        catch
                        {
                            // The window may already be closing.
                        }
                    });
                    return;
                }

                window.Close();
            }
            catch
            {
                // The window may already be closing.
            }
        }

        void SetGameWindow(Form window)
        {
            lock (_gameWindowGate)
                _gameWindow = window;
        }

        /// <summary>
        /// Reads and clears the field in one locked step, so only one caller gets the window to
        /// close.
        /// </summary>
        Form? TakeGameWindow()
        {
            lock (_gameWindowGate)
            {
                var window = _gameWindow;
                _gameWindow = null;
                return window;
            }
        }

        /// <summary>
        /// Clears only when the field still holds this form, so a different window stored meanwhile
        /// is kept.
        /// </summary>
        void ClearGameWindowIfSame(Form window)
        {
            lock (_gameWindowGate)
            {
                if (ReferenceEquals(_gameWindow, window))
                    _gameWindow = null;
            }
        }

        /// <summary>
        /// Puts the fixed title back on the form, marshalled to its thread when needed; calls made
        /// while the form is closing are ignored.
        /// </summary>
        static void UpdateGameWebViewTitle(Form form, string title)
        {
            if (form.IsDisposed) return;
            try
            {
                if (form.InvokeRequired)
                    form.BeginInvoke(() => { if (!form.IsDisposed) form.Text = title; });
                else
                    form.Text = title;
            }
            catch
            {
                // The form may already be closing.
            }
        }

        /// <summary>
        /// The exit code is read only after exit; any exception while reading the process state
        /// yields present=true with unavailable=true.
        /// </summary>
        internal static object ProcessSnapshot(Process? process)
        {
            if (process is null) return new { present = false };
            try
            {
                return new
                {
                    present = true,
                    hasExited = process.HasExited,
                    exitCode = process.HasExited ? process.ExitCode : (int?)null
                };
            }
            catch { return new { present = true, unavailable = true }; }
        }
    }
}
