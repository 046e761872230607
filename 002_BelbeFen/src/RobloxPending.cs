namespace BelbeFen;

// Declarations only, so that LauncherForm compiles: the Roblox gift-preset send and the
// connection-code check are the game-start path's (issue 9) and not written yet. Each call
// fails with a message its caller shows.

internal static class RobloxGiftPresetInvoker
{
    public static Task EnqueueAsync(LauncherRobloxSessionData session, string giftName, int coins, int count, CancellationToken cancellationToken) =>
        throw new NotImplementedException("Roblox gift presets are not written yet (issue 9).");
}

internal sealed record RobloxConnectionState(bool Exists, bool Operational, bool HasError, string? Error);

internal partial class LauncherRuntimeService
{
    public Task<RobloxConnectionState?> CheckRobloxAsync(string code) =>
        throw new NotImplementedException("The Roblox connection check is not written yet (issue 9).");
}
