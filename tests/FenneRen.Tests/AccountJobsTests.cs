using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using BelbeFen;
using Xunit;
using static FenneRen.Tests.Reach;

namespace FenneRen.Tests;

/// <summary>
/// The account page, feedback, tutorial and updater jobs, against the backend stand-in. In the window
/// tests' collection: the saved session is one file for the process, cleared after each test.
/// </summary>
[Collection("Windows")]
public sealed class AccountJobsTests(BackendFixture backend) : IClassFixture<BackendFixture>, IDisposable
{
    /// <summary>
    /// One client for the whole class, used for plain GETs of checkout pages and version files.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs after every test, whichever one
    /// signed in.
    /// </summary>
    public void Dispose() => new LauncherAccountService(new GameConfig(0, "Test", backend.Url)).ClearSession();

    static string Temp()
    {
        // A new folder with a GUID in its name, so parallel tests never share files.
        var dir = Path.Combine(Path.GetTempPath(), "fenneren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    const string Password = "correct-horse-1";

    /// <summary>Registers a new account on the stand-in with its dev code and signs the launcher in.</summary>
    async Task<(LauncherAccountService Service, string Hwid, string Email)> SignInAsync()
    {
        var service = new LauncherAccountService(new GameConfig(0, "Test", backend.Url));
        var email = Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.test";
        var code = await service.SendRegisterCodeAsync(email);
        Assert.True((await service.RegisterAsync(email, Password, code.DevCode!, false)).Ok);
        // A fresh hardware id each call, so this session is not the one the window tests read with
        // the machine's real id.
        var hwid = "tests-" + Guid.NewGuid().ToString("N");
        Assert.Null((await service.LoginAsync(email, Password, hwid)).Error);
        return (service, hwid, email);
    }

    [Fact]
    public async Task Notification_preferences_are_saved_and_read_back()
    {
        var (service, hwid, _) = await SignInAsync();
        Assert.True((await service.SaveNotificationPreferencesAsync(hwid, false, true, false)).Ok);
        var account = (await service.GetLibraryAsync(hwid)).Data!.Account;
        Assert.Equal((1, 0, 1, 0), (account.NotifyGameUpdates, account.NotifyNewGames, account.NotifyWeeklyFree, account.NotifyProductUpdates));
    }

    [Fact]
    public async Task Password_change_is_refused_with_a_wrong_old_password()
    {
        var (service, hwid, email) = await SignInAsync();
        var refused = await service.ChangePasswordAsync(hwid, "wrong-password-1", "another-password-1");
        Assert.False(refused.Ok);
        Assert.Equal("The current password is incorrect.", refused.Error);
        Assert.True((await service.ChangePasswordAsync(hwid, Password, "another-password-1")).Ok);
        Assert.Null((await service.LoginAsync(email, "another-password-1", hwid)).Error);
    }

    [Fact]
    public async Task Cancel_renewal_keeps_the_paid_period_and_stops_the_renewal()
    {
        var (service, hwid, email) = await SignInAsync();
        await backend.PostAsync($"/__test/accounts/{email}/plan", "{\"plan_code\":\"pro\",\"source_type\":\"subscription\",\"days\":30}");
        var subscription = (await service.GetLibraryAsync(hwid)).Data!.Subscription;
        Assert.Equal("active", subscription.Status);
        Assert.True((await service.CancelMembershipSubscriptionAsync(hwid, subscription.Id, "too_expensive", "Too expensive")).Ok);
        var library = (await service.GetLibraryAsync(hwid)).Data!;
        Assert.Equal(("pro", "cancel_at_period_end"), (library.Membership.PlanCode, library.Subscription.Status));
        // A second cancel of the same subscription, this time with an empty reason text, is
        // refused.
        Assert.False((await service.CancelMembershipSubscriptionAsync(hwid, subscription.Id, "too_expensive", "")).Ok);
    }

    [Fact]
    public async Task Checkout_passes_the_chosen_plan_and_offer_and_leaves_the_account_unpaid()
    {
        var (service, hwid, _) = await SignInAsync();
        var lifetime = (await service.CreateMembershipCheckoutAsync(hwid, isLifetime: true)).Data!;
        Assert.Contains("(lifetime)", await Http.GetStringAsync(lifetime.RedirectUrl));
        var exitOffer = (await service.CreateMembershipCheckoutAsync(hwid, isExitOffer: true)).Data!;
        var page = await Http.GetStringAsync(exitOffer.RedirectUrl);
        Assert.Contains("(pro, exit_offer)", page);
        Assert.Contains("No payment is possible here", page);
        // Creating checkouts changes nothing, so the plan is still free.
        Assert.Equal("free", (await service.GetLibraryAsync(hwid)).Data!.Membership.PlanCode);
    }

    /// <summary>
    /// The launcher window on the UI thread, its account service on the stand-in, once its start's session check has
    /// found no session and shown the sign-in panel.
    /// </summary>
    LauncherForm OpenWindow(ManualResetEventSlim closed)
    {
        // Set on the UI thread and read on the test thread only after shown has been waited for.
        LauncherForm? form = null;
        var shown = new ManualResetEventSlim();
        // The job holds the UI thread inside Application.Run until the form closes, then sets
        // closed so CloseWindows can tell the loop has ended.
        StartModesTests.UiJobs.Add(() =>
        {
            form = new LauncherForm();
            Set(form, "_accountService", backend.NewAccountService());
            form.Show();
            shown.Set();
            Application.Run(form);
            closed.Set();
        });
        // Thirty seconds for the UI thread to reach this job and show the form.
        Assert.True(shown.Wait(30000));
        // Waits until the sign-in panel is visible, which means the start-up session check has
        // finished and found nobody signed in.
        Assert.NotNull(Shown<LauncherForm>(f => f == form && ((Control)Get(f, "_pnlVerify")!).Visible));
        return form!;
    }

    /// <summary>The open window of type T for which ready holds on its thread; null after 30 s.</summary>
    static T? Shown<T>(Func<T, bool> ready) where T : Form
    {
        // Up to 300 rounds of 100 ms, so 30 s in all; the forms are copied to a list each round
        // because windows may open or close while it is read.
        for (var i = 0; i < 300; i++, Thread.Sleep(100))
            foreach (var form in Application.OpenForms.OfType<T>().ToList())
                if (form.IsHandleCreated && (bool)form.Invoke(() => ready(form)))
                    return form;
        return null;
    }

    [Fact]
    public async Task Feedback_sent_from_Account_Actions_uploads_two_screenshots_and_the_diagnostics_and_shows_in_the_inbox()
    {
        // A fresh install: the environment's temporary folder, where the diagnostics are written, is not there yet.
        if (Directory.Exists(LauncherDataPaths.TemporaryRoot)) Directory.Delete(LauncherDataPaths.TemporaryRoot, true);
        var shots = Temp();
        // 5 << 20 is 5,242,880 bytes, a 5 MiB screenshot beside a 1 KiB one.
        File.WriteAllBytes(Path.Combine(shots, "screen.png"), new byte[5 << 20]);
        File.WriteAllBytes(Path.Combine(shots, "window.jpg"), new byte[1024]);
        var closed = new ManualResetEventSlim();
        var form = OpenWindow(closed);
        try
        {
            var service = (LauncherAccountService)Get(form, "_accountService")!;
            // The machine's real hardware id, the one the window itself signs in with.
            var hwid = new LauncherRuntimeService().GetHwid();
            Assert.NotNull((await service.LoginAsync(await backend.NewAccountAsync(paid: false), "password1", hwid)).Data);
            // BeginInvoke returns at once, so the test thread is not held by the dialog this call
            // opens and can go on to find it.
            form.BeginInvoke(() => Call(form, "ShowAccountActionsDialog"));
            var actions = Shown<Form>(f => f.Text == "Account Actions")!;
            // Invoke waits for the click, which runs on the actions window's thread.
            actions.Invoke(() => All(actions).OfType<Button>().Single(b => b.Text == "Feedback / Report a Problem").PerformClick());
            var dialog = Shown<ProductFeedbackDialog>(_ => true)!;
            var buttons = (Button[])dialog.Invoke(() => All(dialog).OfType<Button>().ToArray());
            dialog.Invoke(() => All(dialog).OfType<TextBox>().Single().Text = "The window stays blank.");
            // The file dialog the picker opens: both screenshots typed into its file name box, then Open.
            dialog.BeginInvoke(buttons.Single(b => b.AccessibleName == "+ Add a video or screenshot (required)").PerformClick);
            // The picker's file dialog is found by its type name, as its class is not reachable
            // from here.
            var files = Shown<Form>(f => f.GetType().Name == "DialogForm")!;
            files.Invoke(() =>
            {
                // The editable combo box is the file name box; quoting each path lets both files
                // be picked at once.
                All(files).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = $"\"{shots}/screen.png\" \"{shots}/window.jpg\"";
                ((Button)files.AcceptButton).PerformClick();
            });
            var send = buttons.Single(b => b.Text == "Submit feedback");
            // The attachment list shows window.jpg once the picker has closed and added the files.
            Assert.NotNull(Shown<ProductFeedbackDialog>(d => All(d).Any(c => c.Text == "window.jpg")));
            dialog.Invoke(send.PerformClick);
            // Done once the button hides (all uploaded) or offers a retry.
            Assert.NotNull(Shown<ProductFeedbackDialog>(_ => !send.Visible || send.Text != "Submit feedback"));
            var texts = (string[])dialog.Invoke(() => All(dialog).Select(c => c.Text).ToArray());
            // SingleOrDefault with item?.Id lets the next assert report the dialog's texts, rather
            // than throwing here, when no feedback arrived.
            var item = (await service.GetMyFeedbackAsync(hwid)).Page!.Items.SingleOrDefault();
            Assert.Contains($"Feedback #{item?.Id} and attachments submitted. Check My feedback for review results.", texts);
            Assert.Equal(("The window stays blank.", "bug"), (item!.Message, item.Kind));
            // Three attachments: the two screenshots plus the diagnostics file the launcher adds
            // itself.
            Assert.Contains(texts, t => t.StartsWith("Attachments: 3/3 complete"));
            // The diagnostics file shows up in the dialog by name, so it was written even though
            // its folder was deleted at the start of the test.
            Assert.Contains(texts, t => t.StartsWith("dramevik-diagnostics-") && t.EndsWith(".txt"));
        }
        finally { Assert.True(StartModesTests.CloseWindows(closed), "the window did not close"); }
    }

    [Fact]
    public async Task Forgot_password_sends_a_reset_code_and_the_new_password_signs_in()
    {
        var email = await backend.NewAccountAsync(paid: false);
        var closed = new ManualResetEventSlim();
        var form = OpenWindow(closed);
        try
        {
            // The sign-in panel's controls: links and buttons by their text, boxes by their cue text.
            var panel = All((Control)Get(form, "_pnlVerify")!).ToArray();
            var status = (Label)Get(form, "_lblAuthStatus")!;
            // Buttons and links match on Text; text boxes also match on AccessibleDescription,
            // where their cue text is kept.
            T Find<T>(string text) where T : Control => panel.OfType<T>().Single(c => c.Text == text || c is TextBox && c.AccessibleDescription == text);
            var forgot = Find<LinkLabel>("Forgot password?");
            var password = Find<TextBox>("Enter your password");
            var submit = Find<Button>("Sign In");
            form.Invoke(() =>
            {
                // LinkLabel has no PerformClick, so its protected OnClick is called by reflection.
                Call(forgot, "OnClick", EventArgs.Empty);
                Find<TextBox>("Enter your email address").Text = email;
                Find<Button>("Send Code").PerformClick();
            });
            // The backend stand-in hands the code back, which the panel shows.
            Shown<LauncherForm>(_ => status.Text.Length > 0);
            // The status text is read on the UI thread, as Shown only proved that it is not empty.
            var code = (string)form.Invoke(() => status.Text);
            Assert.StartsWith("Dev verification code: ", code);
            form.Invoke(() =>
            {
                // The code is the last six characters of the status text, after the "Dev
                // verification code: " prefix.
                Find<TextBox>("6-digit code from your email").Text = code.Substring(code.Length - 6);
                // In reset mode the password box takes the new password, so "secret" becomes the
                // account's password.
                password.Text = "secret";
                submit.PerformClick();
            });
            // Reset, the panel is back in its sign-in mode; the new password signs in.
            Assert.NotNull(Shown<LauncherForm>(_ => forgot.Visible));
            // A second click of the same button, now in sign-in mode, signs in with the new
            // password.
            form.Invoke(() => { password.Text = "secret"; submit.PerformClick(); });
            var service = (LauncherAccountService)Get(form, "_accountService")!;
            // The saved session is polled until it names this email, which means the sign-in
            // completed and was stored.
            Assert.NotNull(Shown<LauncherForm>(_ => service.LoadSession(new LauncherRuntimeService().GetHwid())?.User?.Email == email));
        }
        finally { Assert.True(StartModesTests.CloseWindows(closed), "the window did not close"); }
    }

    [Fact]
    public async Task A_forced_update_is_classified_and_its_download_refused_on_a_wrong_hash()
    {
        var data = StandIn.DataCopy();
        Directory.CreateDirectory(Path.Combine(data, "downloads"));
        File.WriteAllBytes(Path.Combine(data, "downloads", "GalriVan-9.0.0.zip"), new byte[] { 1, 2, 3 });
        // Latest and min_version are both 9.0.0, above the current version, which makes the update
        // forced; size_bytes matches the 3-byte package.
        File.WriteAllText(Path.Combine(data, "version.json"), "{\"latest\":\"9.0.0\",\"min_version\":\"9.0.0\",\"download_url\":\"/downloads/GalriVan-9.0.0.zip\","
            + "\"sha256\":\"" + new string('0', 64) + "\",\"size_bytes\":3,\"changelog\":\"\"}");
        using var forced = new BackendFixture(data);
        var raw = await VersionRequest.ReadAsync(() => Http.GetStringAsync(forced.Url + "/api/launcher/version"));
        // The check the launcher makes on start and before Start.
        var check = new object[] { raw, -1 };
        var info = (VersionInfo)typeof(UpdateService).GetMethod("ParseVersionInfo", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, check)!;
        // The classification the test expects for this forced update.
        Assert.Equal(2, check[1]);
        var package = Path.Combine(Temp(), "GalriVanUpdate.zip");
        // ResolveDownloadUri turns the relative download_url into a Uri using the config's
        // address.
        var uri = (Uri)typeof(UpdateService).GetMethod("ResolveDownloadUri", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new GameConfig(0, "Test", forced.Url), info.DownloadUrl])!;
        // Progress reports are ignored and the download cannot be cancelled.
        await UpdateDownload.RunAsync(Http, uri, package, info.SizeBytes, (_, _) => { }, default);
        // The whole package arrives, so it is the hash check alone that refuses it.
        Assert.Equal(3, new FileInfo(package).Length);
        Assert.False(NativeMethods.VerifyFileSha256(package, info.Sha256));
    }

    [Fact]
    public async Task The_update_check_goes_on_with_no_update_and_offers_an_optional_one_that_may_be_skipped()
    {
        var data = StandIn.DataCopy();
        using var served = new BackendFixture(data);
        // The dismissal the dialog the check shows offers, if it shows one; it is taken.
        async Task<string?> CheckAsync(string latest)
        {
            // min_version is always the current version, so the served update is at most optional
            // and never forced.
            File.WriteAllText(Path.Combine(data, "version.json"), "{\"latest\":\"" + latest + "\",\"min_version\":\"" + UpdateService.CurrentVersion
                + "\",\"download_url\":\"/downloads/GalriVanUpdate.zip\",\"sha256\":\"\",\"size_bytes\":1024,\"changelog\":\"\",\"release_notes\":[]}");
            // The check runs from a window's message loop on the window tests' UI thread; the dialog runs its own loop.
            var check = new TaskCompletionSource<bool>();
            var ended = new ManualResetEventSlim();
            StartModesTests.UiJobs.Add(() =>
            {
                using var owner = new Form();
                owner.Load += async (_, _) =>
                {
                    try { check.SetResult(await UpdateService.CheckAndUpdateBeforeLibraryActionAsync(new GameConfig(0, "Test", served.Url), owner, "start_game")); }
                    catch (Exception ex) { check.SetException(ex); }
                    // Closing the owner ends its message loop, which lets the UI job finish and
                    // set ended.
                    owner.Close();
                };
                Application.Run(owner);
                ended.Set();
            });
            string? dismissal = null;
            // Polls in steps of 100 ms, up to about 30 s, until the check finishes, dismissing any
            // update dialog it finds on the way.
            for (var i = 0; i < 300 && await Task.WhenAny(check.Task, Task.Delay(100)) != check.Task; i++)
                if (Application.OpenForms.OfType<UpdateDialog>().FirstOrDefault() is { IsHandleCreated: true } dialog)
                    dismissal = (string)dialog.Invoke(new Func<string>(() =>
                    {
                        // The dismissal is the dialog's one button whose DialogResult is Cancel;
                        // its text is returned so the test can tell which dismissal it was.
                        var dismiss = dialog.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.Cancel);
                        dismiss.PerformClick();
                        return dismiss.Text;
                    }));
            Assert.True(StartModesTests.CloseWindows(ended), "the window did not close");
            // The check must finish and return true, so that the start action goes on after a
            // dismissal.
            Assert.True(check.Task.IsCompleted && check.Task.Result);
            return dismissal;
        }
        // With latest equal to the current version no dialog shows, so no dismissal is returned.
        Assert.Null(await CheckAsync(UpdateService.CurrentVersion));
        // 99.0.0 is newer but not required, so the dialog offers Skip.
        Assert.Equal("Skip", await CheckAsync("99.0.0"));
    }

    [Fact]
    public async Task A_zip_update_is_applied_into_the_launcher_folder_by_apply_update()
    {
        var work = Temp();
        var payload = Path.Combine(work, "payload");
        Directory.CreateDirectory(Path.Combine(payload, "bridge"));
        foreach (var name in new[] { "GalriVan.exe", "launcher_core.dll", Path.Combine("bridge", "FenneRen.Bridge.exe") })
            File.WriteAllText(Path.Combine(payload, name), "new " + name);
        var package = Path.Combine(work, "update.zip");
        ZipFile.CreateFromDirectory(payload, package);
        var app = Path.Combine(work, "app");
        // A process that has already ended gives the updater a pid it need not wait for.
        using var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        ended.WaitForExit();
        // The arguments UpdateService hands the updater; the old launcher (pid) has already exited.
        var launcher = typeof(LauncherUpdaterHost).Assembly.Location;
        // The updater is the launcher assembly itself, run under mono with --apply-update,
        // unpacking the zip into app and relaunching GalriVan.exe.
        var start = new ProcessStartInfo("mono", $"\"{launcher}\" --apply-update --kind zip --language en --pid {ended.Id} --package \"{package}\" --ext .zip"
            + $" --app-dir \"{app}\" --target \"{Path.Combine(app, "GalriVan.exe")}\" --legacy-target \"\" --install-folder Launcher")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The folder named by the test assembly's RobocopyDir metadata goes first on PATH, so the
        // updater's child processes find robocopy there.
        var robocopy = typeof(AccountJobsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RobocopyDir").Value!;
        start.EnvironmentVariables["PATH"] = robocopy + Path.PathSeparator + start.EnvironmentVariables["PATH"];
        // Under Mono the relaunch through the shell's COM object ends the updater (README); no debugger dump then.
        start.EnvironmentVariables["MONO_DEBUG"] = "no-gdb-backtrace";
        using var updater = Process.Start(start)!;
        // Both streams are read while the process runs, so a full output pipe cannot stall it
        // before WaitForExit returns.
        var output = Task.WhenAll(updater.StandardOutput.ReadToEndAsync(), updater.StandardError.ReadToEndAsync());
        Assert.True(updater.WaitForExit(60000));
        await output;
        // Each file holds "new " plus its own name, so its content proves it was copied from the
        // package.
        Assert.Equal("new GalriVan.exe", File.ReadAllText(Path.Combine(app, "GalriVan.exe")));
        Assert.Equal("new launcher_core.dll", File.ReadAllText(Path.Combine(app, "launcher_core.dll")));
        Assert.True(File.Exists(Path.Combine(app, "bridge", "FenneRen.Bridge.exe")));
    }

    [Fact]
    public async Task Tutorial_shows_the_bundled_steps_until_the_server_revision_replaces_them()
    {
        // A new, empty cache folder, so nothing has been cached before the fetch.
        var client = new TutorialContentClient(backend.Url, "en", Temp());
        Assert.Null(client.ReadCache());
        // The bundled steps exist without any server and begin with sign-in, even for French.
        Assert.Equal("sign-in", BundledTutorial.GetSteps("fr")[0].Id);
        var served = await client.FetchAsync(default);
        Assert.True(served.Revision > BundledTutorial.Revision);
        // The fetch also writes the cache, which then reads back the same revision.
        Assert.Equal(served.Revision, client.ReadCache().Revision);
    }
}
