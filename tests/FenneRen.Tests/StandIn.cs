using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace FenneRen.Tests;

/// <summary>Runs a stand-in (stubs/Backend: "BackendDll", stubs/Live: "LiveDll") with dotnet on a free port.</summary>
internal sealed class StandIn : IDisposable
{
    readonly Process _process;
    internal readonly HttpClient Http = new();
    internal string Url { get; private set; } = "";
    internal string Ws => "ws" + Url.Substring(4);

    StandIn(Process process) => _process = process;

    /// <summary>The backend stand-in's own data folder (catalogue, version.json ...), beside its program.</summary>
    internal static string DataFolder => Path.Combine(Path.GetDirectoryName(Dll("BackendDll"))!, "data");

    /// <summary>A copy of the backend stand-in's data folder, for a stand-in whose data a test writes.</summary>
    internal static string DataCopy()
    {
        var data = Path.Combine(Path.GetTempPath(), "backend-data-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(DataFolder, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(data, file.Substring(DataFolder.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return data;
    }

    static string Dll(string key) => typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>The backend stand-in; with data, it reads that folder in place of its own.</summary>
    internal static Task<StandIn> BackendAsync(string? data = null) => StartAsync("BackendDll", data is null ? "" : $"--data \"{data}\"");

    internal static async Task<StandIn> StartAsync(string key, string args)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Dll(key)}\" {args} --urls http://127.0.0.1:0") { RedirectStandardOutput = true, UseShellExecute = false };
        var standIn = new StandIn(Process.Start(start)!);
        var listening = new TaskCompletionSource<string>();
        // Its request log is read and dropped, so a full pipe never stops it.
        standIn._process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.IndexOf("http://127.0.0.1:", StringComparison.Ordinal) is >= 0 and var at) listening.TrySetResult(e.Data.Substring(at).Trim());
        };
        standIn._process.BeginOutputReadLine();
        Assert.Same(listening.Task, await Task.WhenAny(listening.Task, Task.Delay(30000)));
        standIn.Url = listening.Task.Result;
        return standIn;
    }

    internal async Task<string> PostAsync(string path, string json)
    {
        var reply = await Http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json"));
        reply.EnsureSuccessStatusCode();
        return await reply.Content.ReadAsStringAsync();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Http.Dispose();
    }

    /// <summary>
    /// The launcher keeps its session, hwid fallback and logs under LocalApplicationData, which Mono
    /// reads from XDG_DATA_HOME: the tests get a folder of their own, never the user's.
    /// It also reaches no address outside this machine: the public host the code names (the gift
    /// catalogue's last network source) goes through a "proxy" on a closed local port, which Mono's
    /// HttpClient reads from these variables.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepLauncherDataInTemp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "fenneren-user-data-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
    }
}
