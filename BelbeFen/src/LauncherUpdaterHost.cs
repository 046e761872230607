/*
 * Runs a borderless WinForms window that replaces the launcher after it exits, or shows a preview
 * of that window when asked. TryRunFromArgs takes over the process only when an apply or preview
 * flag is present, and UpdateOptions turns the remaining name-value arguments into settings. In
 * apply mode the form, once shown, checks those settings and polls until the old launcher process
 * is gone. It then installs either a ZIP payload through robocopy or a silently run installer,
 * reopens the new launcher through the desktop shell and deletes the package. Progress goes to a
 * status card and to an append-only log, while CleanupOldHosts separately removes stale helper
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>Launcher helper executable that replaces an older launcher after it exits.</summary>
internal static class LauncherUpdaterHost
{
	/// <summary>
	/// Returns false without touching the UI unless the arguments contain --preview-update or
	/// --apply-update in any case, so the caller can continue normal startup. Otherwise it blocks
	/// in Application.Run until the form closes and then returns true.
	/// </summary>
	public static bool TryRunFromArgs(string[] args)
	{
		var preview = Array.Exists(args, arg => string.Equals(arg, "--preview-update", StringComparison.OrdinalIgnoreCase));
		if (!preview && !Array.Exists(args, arg => string.Equals(arg, "--apply-update", StringComparison.OrdinalIgnoreCase))) return false;
		var options = UpdateOptions.Parse(args);
		// The language is set before the WinForms setup and before the form is built, so every L.T
		// call in the form uses it.
		L.UseLanguageForProcess(options.Language);
		ApplicationConfiguration.Initialize();
		UiTypography.ApplyDefaults();
		Application.Run(new UpdaterForm(options, preview, args));
		return true;
	}

	/// <summary>
	/// Helper folders in the temporary root are removed after one hour, and those under the local
	/// application data UpdaterHosts folder after two days, judged by their last write time.
	/// </summary>
	public static void CleanupOldHosts()
	{
		CleanupOldHostDirectories(LauncherDataPaths.TemporaryRoot, "DrameVikUpdater-*", TimeSpan.FromHours(1));
		CleanupOldHostDirectories(Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Launcher", "UpdaterHosts"), "*", TimeSpan.FromDays(2));
	}

	/// <summary>
	/// Each directory is deleted inside its own try, so one locked or vanished folder does not stop
	/// the rest. The outer catch covers a root that cannot be enumerated, and nothing is reported
	/// either way.
	/// </summary>
	private static void CleanupOldHostDirectories(string root, string pattern, TimeSpan maxAge)
	{
		try
		{
			if (!Directory.Exists(root)) return;
			var cutoff = DateTime.UtcNow.Subtract(maxAge);
			foreach (var directory in Directory.EnumerateDirectories(root, pattern))
			{
				try
				{
					if (Directory.GetLastWriteTimeUtc(directory) < cutoff) Directory.Delete(directory, recursive: true);
				}
				catch { }
			}
		}
		catch { }
	}

	/// <summary>
	/// Missing keys come back as empty strings, and a missing or non-numeric pid comes back as 0,
	/// which ValidateOptions rejects.
	/// </summary>
	private sealed class UpdateOptions
	{
		public string Language { get; private init; } = L.Language;
		public int LauncherPid { get; private init; }
		public string Kind { get; private init; } = "";
		public string PackagePath { get; private init; } = "";
		public string Extension { get; private init; } = "";
		public string AppDir { get; private init; } = "";
		public string TargetPath { get; private init; } = "";
		public string LegacyTargetPath { get; private init; } = "";
		public string InstallFolder { get; private init; } = "";

		public static UpdateOptions Parse(string[] args)
		{
			var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				// A key is stored only when a next argument exists and is not itself a flag, so
				// bare switches are skipped. For example, --apply-update --pid 42 --kind zip gives
				// pid=42 and kind=zip. A repeated key keeps its last value.
				if (!arg.StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal)) continue;
				values[arg[2..]] = args[++i];
			}
			var previewLanguage = Read(values, "preview-language");
			// The language comes from preview-language first, then language, then the current
			// L.Language. The extension is lowercased so the later .msi check can compare exactly.
			return new UpdateOptions
			{
				Language = previewLanguage.Length > 0 ? L.Resolve(previewLanguage) : Read(values, "language") is { Length: > 0 } language ? L.Resolve(language) : L.Language,
				Kind = Read(values, "kind"),
				LauncherPid = int.TryParse(Read(values, "pid"), out var pid) ? pid : 0,
				PackagePath = Read(values, "package"),
				Extension = Read(values, "ext").ToLowerInvariant(),
				AppDir = Read(values, "app-dir"),
				TargetPath = Read(values, "target"),
				LegacyTargetPath = Read(values, "legacy-target"),
				InstallFolder = Read(values, "install-folder")
			};
		}

		private static string Read(Dictionary<string, string> values, string key) => values.TryGetValue(key, out var value) ? value : "";
	}

	private sealed class UpdaterForm : Form
	{
		private readonly UpdateOptions _options;
		private readonly UpdateStatusCard _card;
		private bool _finished;
		private readonly Button _close;
		private readonly string _logPath = Path.Combine(LauncherDataPaths.TemporaryRoot, "dramevik_launcher_update.log");
		/// <summary>
		/// Hides Form.DeviceDpi with the screen DPI from UiTypography, and the corner radius below
		/// scales with it. For example, 16 at 96 DPI becomes 24 at 144 DPI.
		/// </summary>
		private new int DeviceDpi => UiTypography.ScreenDpi;

		public UpdaterForm(UpdateOptions options, bool preview = false, string[]? args = null)
		{
			_options = options;
			Text = L.T("Updating DrameVik Launcher");
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(620, 350);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.None;
			BackColor = Color.FromArgb(24, 27, 38);
			ShowInTaskbar = true;
			ControlBox = false;
			KeyPreview = true;
			Icon = ApplicationBranding.LoadIcon();
			_card = new UpdateStatusCard { Dock = DockStyle.Fill };
			_close = new Button { Text = L.T("Close"), Dock = DockStyle.Bottom, Height = 40, Visible = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(43, 51, 68), ForeColor = Color.White };
			_close.Click += (_, _) => Close();
			Controls.Add(_card);
			Controls.Add(_close);
			// Rebuilds the window region on every resize so the borderless form keeps rounded
			// corners. The previous region is disposed only after the new one is assigned.
			SizeChanged += (_, _) => { using var path = UpdateStatusCard.Rounded(new RectangleF(0, 0, Width, Height), 16 * DeviceDpi / 96F); var old = Region; Region = new(path); old?.Dispose(); };
			// During a real update, user closing is cancelled. Close() also reports UserClosing,
			// so _finished must be true before the form can close itself or the Close button can
			// work.
			FormClosing += (_, e) => { if (!preview && !_finished && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
			if (preview)
			{
				var index = Array.IndexOf(args!, "--preview-language");
				if (index >= 0 && index + 1 < args!.Length) _card.Language = L.Resolve(args[index + 1]);
				// Preview switches only fill the card with fixed content. The error check runs
				// second, so its status wins when both switches are given.
				if (Array.Exists(args!, arg => string.Equals(arg, "--preview-download", StringComparison.Ordinal))) { _card.Status = "Downloading update..."; _card.Percent = 37; }
				if (Array.Exists(args!, arg => string.Equals(arg, "--preview-error", StringComparison.Ordinal)))
				{
					_card.Status = "Update Failed"; _card.Detail = "Please try again."; _card.Failed = true; _close.Visible = true;
				}
				KeyDown += (_, keyEvent) => { if (keyEvent.KeyCode == Keys.Escape) Close(); };
			}
			else
			{
				// The update starts only once the window is visible. Its exceptions are caught
				// inside RunUpdateAsync.
				Shown += async (_, _) => await RunUpdateAsync();
			}
		}

		/// <summary>
		/// Options are checked before waiting, and no file changes until the old launcher has
		/// exited. An exception from any step reaches the catch, which leaves the window open with
		/// the failure and a Close button instead of relaunching.
		/// </summary>
		private async Task RunUpdateAsync()
		{
			try
			{
				WriteLog("Updater host started");
				ValidateOptions();
				await WaitForLauncherExitAsync();
				// Only kind "zip", in any case, takes the ZIP path. Every other kind, including an
				// empty one, runs the package as an installer.
				if (string.Equals(_options.Kind, "zip", StringComparison.OrdinalIgnoreCase))
					await ApplyZipUpdateAsync();
				else
					await ApplyInstallerUpdateAsync();
				SetStatus("Restarting launcher...", "The app will open automatically when ready.");
				StartUpdatedLauncher();
				WriteLog("update script completed");
				await Task.Delay(700);
				_finished = true;
				Close();
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString());
				SetStatus("Update install failed", ex.Message);
				_finished = true;
				_card.Failed = true;
				_card.RefreshStatus();
				_close.Visible = true;
			}
		}

		private void ValidateOptions()
		{
			if (_options.LauncherPid <= 0) throw new InvalidOperationException("Launcher process id is missing.");
			if (string.IsNullOrWhiteSpace(_options.PackagePath) || !File.Exists(_options.PackagePath)) throw new InvalidOperationException("Downloaded update package was not found.");
			if (string.IsNullOrWhiteSpace(_options.TargetPath)) throw new InvalidOperationException("Updated launcher target path is missing.");
		}

		private async Task WaitForLauncherExitAsync()
		{
			SetStatus("Closing old launcher...", "Waiting for the current launcher to exit.");
			while (true)
			{
				try
				{
					// GetProcessById throws ArgumentException once no process has that id, which
					// also counts as exited. Otherwise the loop polls every 300 ms with no upper
					// limit.
					using var process = Process.GetProcessById(_options.LauncherPid);
					if (process.HasExited) break;
				}
				catch (ArgumentException)
				{
					break;
				}
				await Task.Delay(300);
			}
			// A further 800 ms passes after the exit before any file is touched.
			await Task.Delay(800);
		}

		private async Task ApplyInstallerUpdateAsync()
		{
			SetStatus("Installing update...", "The app will open automatically when ready.");
			var target = ResolveInstallerTargetPath();
			// An .msi is installed quietly through msiexec without a reboot. Any other package
			// runs directly with silent switches and /DIR set to the folder of the full target
			// path, so a target of C:\Apps\L\x.exe installs into C:\Apps\L.
			if (_options.Extension == ".msi")
				await RunProcessAsync("msiexec.exe", ["/i", _options.PackagePath, "/qn", "/norestart"]);
			else
				await RunProcessAsync(_options.PackagePath, ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", "/DIR=" + Path.GetDirectoryName(target)!]);
			// A zero exit code is not enough on its own: the target executable must also exist
			// afterwards.
			if (!File.Exists(target)) throw new InvalidOperationException("Installed launcher executable was not found: " + target);
		}

		private async Task ApplyZipUpdateAsync()
		{
			SetStatus("Extracting update...", "Preparing the new launcher files.");
			// A new GUID-named folder keeps this extraction apart from any other. The finally
			// block removes it whether the install succeeds or fails.
			var extractDir = Path.Combine(LauncherDataPaths.TemporaryRoot, "GalriVan_update_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(extractDir);
			try
			{
				ZipFile.ExtractToDirectory(_options.PackagePath, extractDir, overwriteFiles: true);
				var payloadRoot = ResolveZipPayloadRoot(extractDir);
				ValidateZipPayloadRoot(payloadRoot);
				// The destination is AppDir when it is given, otherwise the target's folder,
				// otherwise the running app's base directory.
				var appDir = string.IsNullOrWhiteSpace(_options.AppDir) ? Path.GetDirectoryName(_options.TargetPath) ?? AppContext.BaseDirectory : _options.AppDir;
				Directory.CreateDirectory(appDir);
				SetStatus("Installing update...", "The app will open automatically when ready.");
				await RunRobocopyAsync(payloadRoot, appDir);
				if (!File.Exists(_options.TargetPath)) throw new InvalidOperationException("Updated launcher executable was not copied: " + _options.TargetPath);
				// The legacy copy is refreshed only when it names a different file after full-path
				// normalisation, compared without regard to case. This avoids copying a file onto
				// itself.
				if (!string.IsNullOrWhiteSpace(_options.LegacyTargetPath) &&
				    !string.Equals(Path.GetFullPath(_options.LegacyTargetPath), Path.GetFullPath(_options.TargetPath), StringComparison.OrdinalIgnoreCase))
				{
					File.Copy(_options.TargetPath, _options.LegacyTargetPath, overwrite: true);
					WriteLog("legacy launcher executable refreshed: " + _options.LegacyTargetPath);
				}
			}
			finally
			{
				TryDeleteDirectory(extractDir);
			}
		}

		private string ResolveInstallerTargetPath() => Path.GetFullPath(_options.TargetPath);

		/// <summary>
		/// Given extractDir C:\t\x, C:\t\x\pkg\GalriVan.exe has the relative path \pkg\GalriVan.exe
		/// and a depth of 2. It therefore beats C:\t\x\pkg\Legacy\GalriVan.exe, which has a depth
		/// of 3. On equal depth, the first file enumerated is kept.
		/// </summary>
		private static string ResolveZipPayloadRoot(string extractDir)
		{
			if (File.Exists(Path.Combine(extractDir, "GalriVan.exe"))) return extractDir;
			// Some ZIP tools add a top-level folder. Take the shallowest launcher, not a
			// stale copy such as Legacy/GalriVan.exe discovered deeper in the ZIP.
			string? best = null;
			var bestDepth = int.MaxValue;
			foreach (var launcher in Directory.EnumerateFiles(extractDir, "GalriVan.exe", SearchOption.AllDirectories))
			{
				// Trimming a trailing separator first keeps the slice starting at a separator, so
				// the depth is the same whether or not extractDir ends with one.
				var relative = launcher[extractDir.TrimEnd(Path.DirectorySeparatorChar).Length..];
				var depth = relative.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar);
				if (depth >= bestDepth) continue;
				bestDepth = depth;
				best = Path.GetDirectoryName(launcher);
			}
			if (!string.IsNullOrWhiteSpace(best)) return best;
			throw new InvalidDataException("Update package does not contain GalriVan.exe.");
		}

		private static void ValidateZipPayloadRoot(string payloadRoot)
		{
			// All three files must sit under the chosen root, with the bridge executable in a
			// bridge subfolder. A missing file aborts before anything is copied into the app
			// folder.
			foreach (var required in new[] { "GalriVan.exe", "launcher_core.dll", Path.Combine("bridge", "FenneRen.Bridge.exe") })
			{
				if (!File.Exists(Path.Combine(payloadRoot, required))) throw new InvalidDataException("Update package is missing " + required + ".");
			}
		}

		private async Task RunRobocopyAsync(string source, string destination)
		{
			// Copies all subfolders, including empty ones, with data, attributes and timestamps. A
			// locked file is retried 30 times at one-second intervals, and the listing output is
			// suppressed. Robocopy reports success with codes below 8, so RunProcessAsync is told
			// not to throw and the threshold is checked here instead.
			var exitCode = await RunProcessAsync("robocopy.exe", [source, destination, "/E", "/COPY:DAT", "/R:30", "/W:1", "/NFL", "/NDL", "/NJH", "/NJS", "/NP", "*"], allowRobocopyCodes: true);
			WriteLog("robocopy exit code: " + exitCode);
			if (exitCode >= 8) throw new InvalidOperationException("robocopy failed with exit code " + exitCode);
		}

		private async Task<int> RunProcessAsync(string fileName, IReadOnlyList<string> args, bool allowRobocopyCodes = false)
		{
			var info = new ProcessStartInfo(fileName)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			foreach (var arg in args)
			{
				// ArgumentList passes each entry as a separate argument, so a path with spaces
				// stays one argument.
				info.ArgumentList.Add(arg);
			}
			using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start process: " + fileName);
			// Both streams are drained concurrently before waiting for exit. Reading them one at a
			// time could stall the child once a pipe buffer fills.
			var stdoutTask = process.StandardOutput.ReadToEndAsync();
			var stderrTask = process.StandardError.ReadToEndAsync();
			await Task.WhenAll(stdoutTask, stderrTask);
			await process.WaitForExitAsync();
			var stdout = await stdoutTask;
			var stderr = await stderrTask;
			if (!string.IsNullOrWhiteSpace(stdout)) WriteLog(stdout.Trim());
			if (!string.IsNullOrWhiteSpace(stderr)) WriteLog(stderr.Trim());
			// Any non-zero exit code throws unless the caller checks the code itself. Either way
			// the code is returned.
			if (!allowRobocopyCodes && process.ExitCode != 0)
				throw new InvalidOperationException(Path.GetFileName(fileName) + " failed with exit code " + process.ExitCode);
			return process.ExitCode;
		}

		private void StartUpdatedLauncher()
		{
			// The installer kind uses the full path of TargetPath, while other kinds use
			// TargetPath exactly as given.
			var target = _options.Kind.Equals("installer", StringComparison.OrdinalIgnoreCase)
				? ResolveInstallerTargetPath()
				: _options.TargetPath;
			var dir = Path.GetDirectoryName(target) ?? AppContext.BaseDirectory;
			if (!File.Exists(target)) throw new InvalidOperationException("Updated launcher executable was not found: " + target);
			// A failed shell relaunch still counts as success. The user is asked to start the
			// launcher by hand, and no exception is thrown.
			if (!TryStartUnelevatedViaShell(target, dir))
			{
				WriteLog("Update installed; shell relaunch unavailable. Manual launcher start required.");
				MessageBox.Show(this,
					"The update is installed. Please open DrameVik Launcher from its desktop shortcut.",
					"Update installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			// The downloaded package is deleted on either branch, and a failed delete is ignored.
			TryDeleteFile(_options.PackagePath);
		}

		/// <summary>
		/// Start the target EXE through the desktop shell (IShellDispatch2.ShellExecute), which
		/// runs it as a normal child of explorer.exe and therefore drops the
		/// elevation our updater holds. Returns false when the shell dispatch
		/// is unavailable; caller falls back to a manual-start prompt.
		/// </summary>
		private static bool TryStartUnelevatedViaShell(string target, string workingDir)
		{
			object? shell = null;
			object? windows = null;
			object? desktop = null;
			object? dispatch = null;
			try
			{
				// The COM class is looked up by CLSID, and an unregistered class yields null and a
				// false result.
				var shellAppType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
				if (shellAppType is null) return false;
				shell = Activator.CreateInstance(shellAppType);
				if (shell is null) return false;
				dynamic dynShell = shell;
				object location = 0;
				object locationRoot = 0;
				var hwnd = 0;
				windows = dynShell.FindWindowSW(ref location, ref locationRoot, 8, out hwnd, 1); // SWC_DESKTOP, SWFO_NEEDDISPATCH.
				if (windows is null) return false;
				dynamic dynWindows = windows;
				desktop = dynWindows.Document;
				dynamic dynDesktop = desktop;
				dispatch = dynDesktop.Application;
				dynamic dynDispatch = dispatch;
				// Walks from the desktop shell window to its Document and then to that document's
				// Application, whose ShellExecute opens the target with no arguments in the given
				// working folder.
				dynDispatch.ShellExecute(target, "", workingDir, "open", 1);
				return true;
			}
			catch { return false; }
			finally
			{
				// Releases every wrapper obtained, in reverse order of acquisition, whether the
				// call succeeded or not. Null entries and non-COM objects are skipped.
				foreach (var com in new[] { dispatch, desktop, windows, shell })
				{
					if (com is not null && System.Runtime.InteropServices.Marshal.IsComObject(com))
					{
						try { System.Runtime.InteropServices.Marshal.ReleaseComObject(com); } catch { }
					}
				}
			}
		}

		private void SetStatus(string status, string detail)
		{
			// A call from a non-UI thread is re-posted with BeginInvoke and returns at once, so
			// the card is touched only on the UI thread.
			if (InvokeRequired) { BeginInvoke(() => SetStatus(status, detail)); return; }
			// The card shows three fixed texts. "Installing update..." appears as is, "Update
			// install failed" appears as "Update Failed" with the real detail, and anything else,
			// such as "Extracting update...", shows "Updating launcher..." with a fixed detail.
			// The log keeps the original wording.
			var english = status == "Installing update..." ? status : (status == "Update install failed" ? "Update Failed" : "Updating launcher...");
			var englishDetail = status == "Update install failed" ? detail : "The app will open automatically when ready.";
			_card.Status = english;
			_card.Detail = englishDetail;
			_card.RefreshStatus();
			WriteLog(status + " " + detail);
		}

		private void WriteLog(string message)
		{
			try
			{
				// Each line starts with a round-trip local timestamp. Write errors are swallowed
				// so that logging never interrupts the update.
				File.AppendAllText(_logPath, "[" + DateTime.Now.ToString("O") + "] " + message + Environment.NewLine, System.Text.Encoding.UTF8);
			}
			catch { }
		}

		/// <summary>
		/// Both delete helpers ignore missing paths and any error, so cleanup cannot turn a success
		/// into a failure.
		/// </summary>
		private static void TryDeleteDirectory(string path)
		{
			try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
			catch { }
		}

		private static void TryDeleteFile(string path)
		{
			try { if (File.Exists(path)) File.Delete(path); }
			catch { }
		}
	}
}
