/*
 * Once per second, RunAsync reads counters from an OpaqueRelayClient and turns the change in
 * forwarded bytes into megabits per second. It also feeds queue depth and drop counters into a
 * TransportPressureWindow. The window returns rolling queue statistics and drop counts since its
 * oldest retained sample. Each result goes to the report callback as a TransportTelemetry. The
 * window is a local of RunAsync, so only that loop touches it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using System.Net.Http;
using PritaLio.Protocol;
using PritaLio.Agent;

namespace PritaLio.WindowsService;

/// <summary>
/// Keeps up to capacity samples in arrival order and recomputes its statistics from the whole set
/// on every Observe call.
/// </summary>
sealed class TransportPressureWindow
{
    readonly int _capacity;
    readonly Queue<Sample> _samples = [];

    public TransportPressureWindow(int capacity = 30)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        _capacity = capacity;
    }

    public TransportPressureSnapshot Observe(
        int queueDepth,
        int intervalPeakDepth,
        long transportDroppedPackets,
        long queueDroppedPackets)
    {
        // Negative inputs are clamped to zero, and the interval peak is raised to at least the
        // current depth, so depth 3 with a reported peak of 1 records a peak of 3.
        var sample = new Sample(
            Math.Max(0, queueDepth),
            Math.Max(Math.Max(0, queueDepth), intervalPeakDepth),
            Math.Max(0, transportDroppedPackets),
            Math.Max(0, queueDroppedPackets));
        _samples.Enqueue(sample);
        while (_samples.Count > _capacity)
        {
            _samples.Dequeue();
        }

        // The copy is made after trimming, so samples[0] is the oldest retained sample and serves
        // as the baseline for the drop deltas; it is never empty because a sample was just
        // enqueued.
        Sample[] samples = [.. _samples];
        Sample oldest = samples[0];
        int activeSamples = 0;
        long queueDepthTotal = 0;
        int peakDepth = 0;
        foreach (Sample item in samples)
        {
            queueDepthTotal += item.QueueDepth;
            peakDepth = Math.Max(peakDepth, item.IntervalPeakDepth);
            if (item.IntervalPeakDepth > 0)
            {
                activeSamples += 1;
            }
        }

        // Counts back from the newest sample and stops at the first idle one, so interval peaks
        // 0,2,0,4,1 give 2.
        int consecutiveActiveSeconds = 0;
        for (int index = samples.Length - 1;
             index >= 0 && samples[index].IntervalPeakDepth > 0;
             --index)
        {
            consecutiveActiveSeconds += 1;
        }

        // AverageDepth uses the instantaneous depths, while ActivePercent and PeakDepth use the
        // interval peaks: depths 0,0,6 with peaks 0,5,6 give an average of 2, 66.7% active and a
        // peak of 6. On the first call the oldest sample is the new one, so both drop deltas are
        // 0.
        return new TransportPressureSnapshot(
            SampleCount: samples.Length,
            AverageDepth: (double)queueDepthTotal / samples.Length,
            ActivePercent: activeSamples * 100.0 / samples.Length,
            PeakDepth: peakDepth,
            ConsecutiveActiveSeconds: consecutiveActiveSeconds,
            TransportDroppedPackets: CounterDelta(
                sample.TransportDroppedPackets,
                oldest.TransportDroppedPackets),
            QueueDroppedPackets: CounterDelta(
                sample.QueueDroppedPackets,
                oldest.QueueDroppedPackets));
    }

    static long CounterDelta(long current, long baseline)
    {
        // A counter that went backwards is read as having restarted, so its current value counts
        // as the drops since then: a baseline of 100 and a current value of 40 give 40.
        return current >= baseline ? current - baseline : current;
    }

    readonly record struct Sample(
        int QueueDepth,
        int IntervalPeakDepth,
        long TransportDroppedPackets,
        long QueueDroppedPackets);
}

static class TransportTelemetryMonitor
{
    static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    public static async Task RunAsync(
        OpaqueRelayClient client,
        Action<TransportTelemetry> report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(report);
        // The baselines are taken before the first delay, so the first report covers exactly the
        // first interval.
        long previousBytes = client.ForwardedBytes;
        long previousTimestamp = Stopwatch.GetTimestamp();
        var pressure = new TransportPressureWindow();
        while (true)
        {
            // Cancellation surfaces here as an OperationCanceledException; this is the loop's only
            // exit.
            await Task.Delay(SampleInterval, cancellationToken).ConfigureAwait(false);
            long timestamp = Stopwatch.GetTimestamp();
            long bytes = client.ForwardedBytes;
            TimeSpan elapsed = Stopwatch.GetElapsedTime(previousTimestamp, timestamp);
            // The difference is clamped so that a falling byte counter reports 0 Mbps rather than
            // a negative rate.
            double mbps = CalculateMbps(Math.Max(0, bytes - previousBytes), elapsed);
            previousBytes = bytes;
            previousTimestamp = timestamp;
            // The depth is read once, so the window and the report see the same value.
            int queueDepth = client.UplinkQueueDepth;
            TransportPressureSnapshot recent = pressure.Observe(
                queueDepth,
                client.TakeUplinkQueueIntervalPeak(),
                client.DroppedPackets,
                client.QueueDroppedPackets);
            report(new TransportTelemetry(
                ThroughputMbps: mbps,
                ForwardedPackets: client.ForwardedPackets,
                DroppedPackets: client.DroppedPackets,
                QueueDroppedPackets: client.QueueDroppedPackets,
                UplinkQueueDepth: queueDepth,
                PeakUplinkQueueDepth: client.PeakUplinkQueueDepth,
                CheckedUtc: DateTimeOffset.UtcNow)
            {
                DirectPathActive = client.DirectPathActive,
                DirectPathStatus = client.DirectPathStatus,
                DirectPortMappingStatus = client.DirectPortMappingStatus,
                DirectProbeAttempts = client.DirectProbeAttempts,
                DirectAuthenticatedControls = client.DirectAuthenticatedControls,
                DirectForwardedPackets = client.DirectForwardedPackets,
                DirectForwardedBytes = client.DirectForwardedBytes,
                RecentQueueSampleCount = recent.SampleCount,
                RecentQueueAverageDepth = recent.AverageDepth,
                RecentQueueActivePercent = recent.ActivePercent,
                RecentQueuePeakDepth = recent.PeakDepth,
                ConsecutiveQueueActiveSeconds =
                    recent.ConsecutiveActiveSeconds,
                RecentTransportDroppedPackets =
                    recent.TransportDroppedPackets,
                RecentQueueDroppedPackets = recent.QueueDroppedPackets,
            });
        }
    }

    internal static double CalculateMbps(long bytes, TimeSpan elapsed)
    {
        if (bytes <= 0 || elapsed <= TimeSpan.Zero)
        {
            return 0;
        }

        // Uses decimal megabits: 1,250,000 bytes over 1 second is 10,000,000 bits, which gives 10
        // Mbps.
        return bytes * 8.0 / elapsed.TotalSeconds / 1_000_000.0;
    }
}

/// <summary>
/// Record struct equality compares Arguments by list reference, not element by element.
/// </summary>
readonly record struct WindowsNatInvocation(
    string ScriptPath,
    string StatePath,
    IReadOnlyList<string> Arguments);
