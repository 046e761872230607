namespace BelbeFen;

/// <summary>
/// Runs the gift-tools dialog's preset saves one at a time under the dialog's save lock. A save that
/// is still waiting for the lock is skipped (returns false) once newer edits invalidate it, or once a
/// later save asks to replace the pending ones, so an older document is never written after a newer.
/// </summary>
internal sealed class LatestPresetSaveQueue : IDisposable
{
    private readonly SemaphoreSlim _saveLock;
    private readonly object _gate = new();
    private long _generation;
    private bool _disposed;

    internal LatestPresetSaveQueue(SemaphoreSlim saveLock) => _saveLock = saveLock;

    internal async Task<bool> SaveAsync(Func<Task<bool>> save, bool replacePending)
    {
        long ticket;
        lock (_gate)
        {
            if (_disposed) return false;
            ticket = replacePending ? ++_generation : _generation;
        }
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
                if (_disposed || ticket != _generation) return false;
            return await save().ConfigureAwait(false);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    internal void InvalidatePending()
    {
        lock (_gate) _generation++;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _generation++;
        }
    }
}
