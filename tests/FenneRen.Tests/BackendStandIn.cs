using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace FenneRen.Tests;

/// <summary>Runs stubs/Backend on a free port with its own data folder.</summary>
internal sealed class BackendStandIn : IDisposable
{
    readonly Process _process;
    internal readonly HttpClient Http = new();
    internal string Url { get; private set; } = "";

    BackendStandIn(Process process) => _process = process;

    /// <summary>The stand-in's own data folder (catalogue, version.json ...), beside its program.</summary>
    internal static string DataFolder => Path.Combine(Path.GetDirectoryName(Dll)!, "data");

    static string Dll => typeof(BackendStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackendDll").Value!;

    /// <summary>Starts the stand-in; with data, it reads that folder in place of its own.</summary>
    internal static async Task<BackendStandIn> StartAsync(string? data = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Dll}\" --urls http://127.0.0.1:0" + (data is null ? "" : $" --data \"{data}\"")) { RedirectStandardOutput = true, UseShellExecute = false };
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

    /// <summary>
    /// The launcher keeps its session, hwid fallback and logs under LocalApplicationData, which Mono
    /// reads from XDG_DATA_HOME: the tests get a folder of their own, never the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepLauncherDataInTemp()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "fenneren-user-data-" + Guid.NewGuid().ToString("N")));
}
