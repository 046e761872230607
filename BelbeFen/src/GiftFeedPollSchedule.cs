/*
 * Returns the next poll delay in milliseconds: 2000 after a success, otherwise 5000 doubling per
 * consecutive failure up to 60000.
 */
namespace BelbeFen;

/// <summary>Bounded feed polling cadence with failure backoff.</summary>
internal sealed class GiftFeedPollSchedule
{
    private int _failures;

    internal int Complete(bool succeeded)
    {
        if (succeeded) { _failures = 0; return 2000; }
        // Capping the count at 5 keeps the fifth and every later failure at 60000.
        _failures = Math.Min(_failures + 1, 5);
        return _failures switch { 1 => 5000, 2 => 10000, 3 => 20000, 4 => 40000, _ => 60000 };
    }
}
