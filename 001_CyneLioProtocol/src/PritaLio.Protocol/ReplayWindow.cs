/*
 * Stores the window as two 64-bit masks anchored at the highest accepted sequence, and every call
 * runs under one lock.
 */
namespace PritaLio.Protocol;

/// <summary>
/// A bounded 128-packet anti-replay window keyed by a positive monotonic
/// sequence number. Each direction should use its own window.
/// </summary>
public sealed class ReplayWindow
{
    private readonly object _gate = new();
    private bool _initialized;
    private ulong _highest;
    /// <summary>
    /// _lowBits bit k marks sequence _highest - k, and _highBits bit k marks _highest - 64 - k.
    /// </summary>
    private ulong _lowBits;
    private ulong _highBits;

    public bool TryAccept(ulong sequence)
    {
        if (sequence == 0) return false;
        lock (_gate)
        {
            // The first sequence is accepted whatever its value and becomes the anchor.
            if (!_initialized)
            {
                _initialized = true;
                _highest = sequence;
                _lowBits = 1;
                return true;
            }
            if (sequence > _highest)
            {
                Shift(sequence - _highest);
                _highest = sequence;
                _lowBits |= 1;
                return true;
            }
            // Example: with highest 100, sequence 30 has age 70 and maps to _highBits bit 6. An
            // age of 128 or more is too old.
            var age = _highest - sequence;
            if (age >= 128) return false;
            if (age < 64)
            {
                var bit = 1UL << checked((int)age);
                if ((_lowBits & bit) != 0) return false;
                _lowBits |= bit;
                return true;
            }
            var upperBit = 1UL << checked((int)(age - 64));
            if ((_highBits & upperBit) != 0) return false;
            _highBits |= upperBit;
            return true;
        }
    }

    private void Shift(ulong amount)
    {
        if (amount >= 128)
        {
            _lowBits = 0;
            _highBits = 0;
            return;
        }
        if (amount >= 64)
        {
            // A bit at low index k moves to age k + amount, which is high index k + amount - 64.
            _highBits = _lowBits << checked((int)(amount - 64));
            _lowBits = 0;
            return;
        }
        var shift = checked((int)amount);
        // A zero shift would make 64 - shift equal 64, which C# masks to a shift of 0 for ulong.
        if (shift == 0) return;
        _highBits = (_highBits << shift) | (_lowBits >> (64 - shift));
        _lowBits <<= shift;
    }
}
