/*
 * Buffers items in two FIFO lanes, each with its own capacity, under one lock, and hands them to
 * async consumers. It prefers the latency lane but yields one bulk item after a run of latency
 * items. A semaphore counts ready items: each accepted enqueue adds one permit, and Complete adds
 * one per consumer so every waiting consumer wakes and gets null once both lanes are empty. Drain
 * empties the lanes without taking permits, so a later dequeue can wake to nothing and simply
 * waits again.
 */
namespace PritaLio.Agent;

/// <summary>
/// Two bounded lanes shared by the uplink workers: small latency-sensitive datagrams go first,
/// and after <c>burstLimit</c> of them in a row one bulk datagram is taken so bulk never starves.
/// </summary>
public sealed class LatencyAwareQueue<T> : IDisposable where T : class {
    private readonly object _gate = new();
    private readonly Queue<T> _latency = new();
    private readonly Queue<T> _bulk = new();
    private readonly int _latencyCapacity;
    private readonly int _bulkCapacity;
    private readonly int _burstLimit;
    private readonly int _consumerCount;
    /// <summary>
    /// Permits can outnumber queued items after Drain or Complete, which is why DequeueAsync loops
    /// after each wait.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    /// <summary>
    /// Consecutive latency items handed out since the last bulk item; each bulk dequeue resets it
    /// to zero.
    /// </summary>
    private int _burst;
    private int _peak;
    private int _intervalPeak;
    private bool _completed;

    public LatencyAwareQueue(int latencyCapacity, int bulkCapacity, int burstLimit, int consumerCount) {
        ArgumentOutOfRangeException.ThrowIfLessThan(latencyCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(bulkCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(burstLimit, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(consumerCount, 1);
        _latencyCapacity = latencyCapacity;
        _bulkCapacity = bulkCapacity;
        _burstLimit = burstLimit;
        _consumerCount = consumerCount;
    }

    public int Count {
        get { lock (_gate) return _latency.Count + _bulk.Count; }
    }

    public int PeakCount {
        get { lock (_gate) return _peak; }
    }

    /// <summary>Returns the highest depth since the previous call and starts a new interval.</summary>
    public int TakeIntervalPeakCount() {
        lock (_gate) {
            var peak = _intervalPeak;
            // The new interval starts at the current depth, not at zero, so items still queued
            // count toward its peak.
            _intervalPeak = _latency.Count + _bulk.Count;
            return peak;
        }
    }

    public bool TryEnqueue(T item, bool latencySensitive) {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate) {
            var lane = latencySensitive ? _latency : _bulk;
            // A full lane or a completed queue rejects at once without blocking, and a full lane
            // never spills into the other lane's room.
            if (_completed || lane.Count >= (latencySensitive ? _latencyCapacity : _bulkCapacity)) return false;
            lane.Enqueue(item);
            var count = _latency.Count + _bulk.Count;
            _peak = Math.Max(_peak, count);
            _intervalPeak = Math.Max(_intervalPeak, count);
        }
        _available.Release();
        return true;
    }

    /// <summary>Waits for the next item; returns null once the queue is complete and empty.</summary>
    public async ValueTask<T?> DequeueAsync(CancellationToken cancellationToken) {
        while (true) {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate) {
                // With burstLimit 2, latency items a, b, c and bulk item x waiting, the order is
                // a, b, x, c; an empty bulk lane lets latency items keep flowing past the limit.
                if (_latency.Count > 0 && (_burst < _burstLimit || _bulk.Count == 0)) {
                    _burst++;
                    return _latency.Dequeue();
                }
                if (_bulk.Count > 0) {
                    _burst = 0;
                    return _bulk.Dequeue();
                }
                // Reached only when a permit arrived with both lanes empty; the permit is put back
                // so the next waiting consumer also sees completion and returns null.
                if (_completed) {
                    _available.Release();
                    return null;
                }
            }
        }
    }

    public void Complete() {
        lock (_gate) {
            // A second Complete returns early so the consumer permits are released only once.
            if (_completed) return;
            _completed = true;
        }
        _available.Release(_consumerCount);
    }

    public IReadOnlyList<T> Drain() {
        lock (_gate) {
            var items = new List<T>(_latency.Count + _bulk.Count);
            items.AddRange(_latency);
            items.AddRange(_bulk);
            _latency.Clear();
            _bulk.Clear();
            return items;
        }
    }

    public void Dispose() => _available.Dispose();
}
