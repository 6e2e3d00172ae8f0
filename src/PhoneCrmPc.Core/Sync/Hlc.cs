namespace PhoneCrmPc.Core.Sync;

/// <summary>Hybrid logical clock: physical milliseconds in the high bits, 16-bit counter in the low bits.</summary>
public sealed class Hlc
{
    private const long CounterMask = 0xFFFFL;
    private long _lastPhysical;
    private long _counter;
    private readonly object _lock = new();

    /// <summary>
    /// Restores from a previously issued timestamp so that after a restart Now() keeps returning
    /// values above it, as long as the wall clock has not run behind.
    /// </summary>
    public Hlc(long lastHlc = 0)
    {
        _lastPhysical = lastHlc >> 16;
        _counter = lastHlc & CounterMask;
    }

    /// <summary>Read under the lock, so both fields come from the same moment.</summary>
    public long Last { get { lock (_lock) return (_lastPhysical << 16) | _counter; } }

    public long Now()
    {
        lock (_lock)
        {
            var pt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A clock that goes backwards or stands still falls to the counter branch, so results
            // are strictly increasing.
            if (pt > _lastPhysical)
            {
                _lastPhysical = pt;
                _counter = 0;
            }
            else
            {
                _counter++;
                // More than 65,536 stamps in one millisecond borrow the next millisecond, so the
                // physical part can run ahead of the wall clock. Example: counter 0xFFFF becomes 0
                // at lastPhysical+1.
                if (_counter > CounterMask)
                {
                    _lastPhysical++;
                    _counter = 0;
                }
            }
            return (_lastPhysical << 16) | _counter;
        }
    }
}
