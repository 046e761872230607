using System.Security.Cryptography;
using System.Text;

namespace BelbeFen;

/// <summary>
/// The library cards' preview videos on disk: one file per preview URL, named by the URL's
/// SHA-256 so the preview page can load it by name from DirectoryPath.
/// </summary>
internal static class LibraryPreviewCache
{
    private const long MaxPreviewBytes = 64L * 1024 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    internal static string DirectoryPath { get; } = Path.Combine(
        LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DrameVik",
        "library-previews");

    /// <summary>The cached file's full path for a URL; a download writes it there.</summary>
    private static string FileFor(string url)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        var extension = Path.GetExtension(new Uri(url).AbsolutePath);
        if (extension.Length is < 2 or > 6) extension = ".mp4";
        return Path.Combine(DirectoryPath, key + extension.ToLowerInvariant());
    }

    /// <summary>Deletes cached previews that none of the given URLs names any more.</summary>
    internal static Task RemoveObsoleteAsync(IEnumerable<string> currentUrls, CancellationToken cancellationToken) => Task.Run(() =>
    {
        if (!Directory.Exists(DirectoryPath)) return;
        var keep = new HashSet<string>(currentUrls.Select(FileFor), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(DirectoryPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!keep.Contains(file)) File.Delete(file);
        }
    }, cancellationToken);

    /// <summary>
    /// The cached file for the URL, downloaded first when it is not on disk yet. The download goes
    /// to a temporary name and is moved into place only when complete.
    /// </summary>
    internal static async Task<string> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        var file = FileFor(url);
        if (File.Exists(file) && new FileInfo(file).Length > 0) return file;
        Directory.CreateDirectory(DirectoryPath);
        var partial = file + ".part";
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > MaxPreviewBytes)
                throw new InvalidDataException("Preview video too large.");
            using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var output = File.Create(partial);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > MaxPreviewBytes) throw new InvalidDataException("Preview video too large.");
                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
            }
        }
        File.Move(partial, file, overwrite: true);
        return file;
    }
}
