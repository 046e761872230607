namespace BelbeFen;

/// <summary>
/// Checks the saved sign-in at start: a few heartbeats with a pause between them, stopping as soon
/// as the session is confirmed, is gone (a refused session is cleared by the heartbeat), or the
/// check is no longer the current one.
/// </summary>
internal static class StartupSessionVerifier
{
    internal const int MaxAttempts = 3;

    public static async Task<StartupSessionState> CheckAsync(
        Func<Task<bool>> heartbeat,
        Func<bool> hasSavedSession,
        Func<bool> isCurrent,
        Func<Task> retryDelay,
        Action onRetry)
    {
        for (var attempt = 1; ; attempt++)
        {
            if (!isCurrent()) return StartupSessionState.Superseded;
            if (!hasSavedSession()) return StartupSessionState.SignInRequired;
            bool ok;
            try { ok = await heartbeat(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.Warn("[Launcher] Account session check threw: " + ex.Message);
                ok = false;
            }
            if (!isCurrent()) return StartupSessionState.Superseded;
            if (ok) return StartupSessionState.Authenticated;
            if (!hasSavedSession()) return StartupSessionState.SignInRequired;
            if (attempt >= MaxAttempts) return StartupSessionState.RetryRequired;
            onRetry();
            await retryDelay();
        }
    }
}
