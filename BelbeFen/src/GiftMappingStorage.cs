/*
 * Writes JSON to a uniquely named temp file beside the target, flushes it to disk, reads it back
 * to confirm an object root, then moves it over the target. Disk-full IO errors surface as
 * GiftMappingDiskFullException, and the finally block removes any leftover temp file.
 */
namespace BelbeFen;

/// <summary>Atomic durable writes for creator-owned gift configuration files.</summary>
internal static class GiftMappingStorage
{
    internal static bool DiskFull(IOException error)
    {
        // The low 16 bits of HResult hold the Win32 error code; 0x27 is ERROR_HANDLE_DISK_FULL and
        // 0x70 is ERROR_DISK_FULL.
        var code = error.HResult & 0xffff;
        return code is 0x27 or 0x70;
    }

    internal static void Save(string path, string json)
    {
        path = Path.GetFullPath(path);
        // The GUID suffix keeps temp names unique, and CreateNew fails instead of overwriting an
        // existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }
            // Malformed JSON throws JsonException and a non-object root throws
            // InvalidDataException; either way the target file is left untouched.
            using (var readBack = System.IO.File.OpenRead(temp))
            using (var document = System.Text.Json.JsonDocument.Parse(readBack))
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                    throw new InvalidDataException("Invalid gift mapping.");
            System.IO.File.Move(temp, path, overwrite: true);
        }
        catch (IOException error) when (DiskFull(error))
        {
            throw new GiftMappingDiskFullException(path, error);
        }
        finally
        {
            // After a successful move the temp file no longer exists, and File.Delete does not
            // throw for a missing file.
            try { System.IO.File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

internal sealed class GiftMappingDiskFullException : IOException
{
    /// <summary>
    /// The message names the drive root, such as "C:\", and falls back to the full path when no
    /// root is found.
    /// </summary>
    public GiftMappingDiskFullException(string path, IOException inner)
        : base(L.F("Free up space on {0} to save gift settings.", Path.GetPathRoot(path) ?? path), inner)
    {
    }
}
