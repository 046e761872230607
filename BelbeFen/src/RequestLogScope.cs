using System.Text.RegularExpressions;

namespace BelbeFen;

/// <summary>The signed-in account that request diagnostics are filed under; "" when none.</summary>
internal static class CurrentLauncherSettingsScope
{
    public static string AccountKey => Logger.CurrentAccountKey() ?? "";
}

/// <summary>A request URL fit for the log: no query, and token-like path segments masked.</summary>
internal static class HttpLogUrl
{
    private static readonly Regex TokenLike = new(@"^[A-Za-z0-9._~+=-]{24,}$", RegexOptions.Compiled);

    public static Uri Redact(Uri uri)
    {
        var segments = uri.AbsolutePath.Split('/').Select(s => TokenLike.IsMatch(s) ? "[redacted]" : s);
        return new UriBuilder(uri) { Path = string.Join("/", segments), Query = "", Fragment = "" }.Uri;
    }
}
