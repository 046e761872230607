/*
 * Creates a WebView2 environment whose user data lives in a named folder under local application
 * data, with optional extra browser arguments. GetFixedRuntimePath picks the runtime. If the
 * bundled folder next to the executable has msedgewebview2.exe, that folder is used. Otherwise it
 * returns null, which lets WebView2 use the installed runtime. An install under Program Files must
 * have the bundle, so it throws instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace BelbeFen;

internal static class WebView2Runtime
{
    private const string FixedRuntimeFolderName = "WebView2FixedRuntime";

    public static Task<CoreWebView2Environment> CreateEnvironmentAsync(string userDataFolderName, string? additionalBrowserArguments = null)
    {
        var userDataFolder = Path.Combine(
            LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrameVik",
            "Launcher",
            userDataFolderName);
        Directory.CreateDirectory(userDataFolder);

        // Blank or whitespace-only arguments give null options, so the defaults apply.
        var environmentOptions = string.IsNullOrWhiteSpace(additionalBrowserArguments)
            ? null
            : new CoreWebView2EnvironmentOptions(additionalBrowserArguments);
        return CoreWebView2Environment.CreateAsync(GetFixedRuntimePath(), userDataFolder, environmentOptions);
    }

    private static string? GetFixedRuntimePath()
    {
        var runtimePath = Path.Combine(AppContext.BaseDirectory, FixedRuntimeFolderName);
        if (File.Exists(Path.Combine(runtimePath, "msedgewebview2.exe")))
        {
            return runtimePath;
        }

        if (IsProgramFilesInstall())
        {
            throw new DirectoryNotFoundException($"Bundled WebView2 runtime is missing: {runtimePath}. Reinstall DrameVik Launcher.");
        }

        return null;
    }

    private static bool IsProgramFilesInstall()
    {
        var baseFolder = Path.GetFullPath(AppContext.BaseDirectory);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return IsUnder(baseFolder, programFiles) || IsUnder(baseFolder, programFilesX86);
    }

    private static bool IsUnder(string path, string root)
    {
        // GetFolderPath returns an empty string for an undefined folder, so that counts as not
        // under.
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // Adding one separator matches whole folder names: C:\Program Files becomes C:\Program
        // Files\, so C:\Program Files Extra\App does not match.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }
}
