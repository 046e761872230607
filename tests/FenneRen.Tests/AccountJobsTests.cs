using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

/// <summary>The account page, feedback, tutorial and updater jobs, against the backend stand-in.</summary>
public class AccountJobsTests
{
    static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fenneren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task Tutorial_shows_the_bundled_steps_until_the_server_revision_replaces_them()
    {
        using var backend = await BackendStandIn.StartAsync();
        var client = new TutorialContentClient(backend.Url, "en", Temp());
        Assert.Null(client.ReadCache());
        Assert.Equal("sign-in", BundledTutorial.GetSteps("fr")[0].Id);
        var served = await client.FetchAsync(default);
        Assert.True(served.Revision > BundledTutorial.Revision);
        Assert.Equal(served.Revision, client.ReadCache().Revision);
    }

    /// <summary>Runs stubs/Backend on a free port with its own data folder.</summary>
    sealed class BackendStandIn : IDisposable
    {
        readonly Process _process;
        internal readonly HttpClient Http = new();
        internal string Url { get; private set; } = "";

        BackendStandIn(Process process) => _process = process;

        internal static async Task<BackendStandIn> StartAsync()
        {
            var dll = typeof(AccountJobsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackendDll").Value!;
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0") { RedirectStandardOutput = true, UseShellExecute = false };
            var backend = new BackendStandIn(Process.Start(start)!);
            var listening = new TaskCompletionSource<string>();
            backend._process.OutputDataReceived += (_, e) =>
            {
                if (e.Data?.IndexOf("http://127.0.0.1:", StringComparison.Ordinal) is >= 0 and var at) listening.TrySetResult(e.Data.Substring(at).Trim());
            };
            backend._process.BeginOutputReadLine();
            Assert.Same(listening.Task, await Task.WhenAny(listening.Task, Task.Delay(30000)));
            backend.Url = listening.Task.Result;
            return backend;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
            Http.Dispose();
        }
    }
}
