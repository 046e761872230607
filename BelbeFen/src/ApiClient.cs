using System.Security.Cryptography;
using System.Text;

namespace BelbeFen;

/// <summary>This launcher process's id, sent as client_instance with uploads.</summary>
internal static class LauncherInstanceContext
{
    public static string InstanceId { get; } = Guid.NewGuid().ToString("N");
}

/// <summary>
/// Binds an upload to its body: a SHA-256 of the exact payload and the time it was made, sent as
/// headers with the client instance so the server can tell a replayed or altered body.
/// </summary>
internal static class ApiClient
{
    internal sealed record BoundSignature(string PayloadSha256, long Timestamp);

    public static BoundSignature CreateBoundSignature(string requestPayload)
    {
        using var sha = SHA256.Create();
        var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(requestPayload ?? ""))).ToLowerInvariant();
        return new BoundSignature(hash, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public static bool TryApplyBoundSignatureHeaders(HttpRequestMessage request, BoundSignature signature, string instanceId)
    {
        if (signature is null || string.IsNullOrEmpty(instanceId)) return false;
        return request.Headers.TryAddWithoutValidation("X-Client-Instance", instanceId) &&
               request.Headers.TryAddWithoutValidation("X-Payload-Sha256", signature.PayloadSha256) &&
               request.Headers.TryAddWithoutValidation("X-Signed-At", signature.Timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
