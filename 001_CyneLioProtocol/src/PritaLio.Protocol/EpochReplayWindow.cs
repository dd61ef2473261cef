/*
 * Tracks one current epoch with its own ReplayWindow, plus a bounded set of retired epochs, all
 * under one lock.
 */
namespace PritaLio.Protocol;

/// <summary>
/// Keeps a replay window for the current epoch and rejects packets from
/// recently retired epochs.
/// </summary>
public sealed class EpochReplayWindow
{
    private const int RetiredEpochLimit = 8;
    private readonly object _gate = new();
    private readonly Queue<ulong> _retiredOrder = new();
    private readonly HashSet<ulong> _retired = [];
    private ulong _currentEpoch;
    private ReplayWindow _currentWindow = new();

    public bool TryAccept(ulong epoch, ulong sequence)
    {
        if (epoch == 0 || sequence == 0) return false;
        lock (_gate)
        {
            // The first valid packet adopts its epoch. Any later, different epoch that is not
            // retired replaces the current one with a fresh window, and no check is made of which
            // epoch is newer.
            if (_currentEpoch == 0)
            {
                _currentEpoch = epoch;
            }
            else if (_currentEpoch != epoch)
            {
                if (_retired.Contains(epoch)) return false;
                Retire(_currentEpoch);
                _currentEpoch = epoch;
                _currentWindow = new ReplayWindow();
            }
            return _currentWindow.TryAccept(sequence);
        }
    }

    /// <summary>
    /// Duplicates are ignored. At most eight epochs stay retired, and a ninth drops the oldest from
    /// both collections.
    /// </summary>
    private void Retire(ulong epoch)
    {
        if (!_retired.Add(epoch)) return;
        _retiredOrder.Enqueue(epoch);
        while (_retiredOrder.Count > RetiredEpochLimit)
            _retired.Remove(_retiredOrder.Dequeue());
    }
}
