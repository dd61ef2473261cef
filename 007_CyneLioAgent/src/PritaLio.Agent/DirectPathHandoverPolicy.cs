namespace PritaLio.Agent;

/// <summary>Decides when a datagram sent on the direct path is also sent through the relay.</summary>
public static class DirectPathHandoverPolicy {
    /// <summary>Latency-sensitive traffic stays mirrored while the peer's data acknowledgements are stale.</summary>
    public static readonly TimeSpan AcknowledgementFreshness = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Traffic is mirrored until the direct path is validated. After that, only latency-sensitive
    /// traffic is mirrored, and only while the last data acknowledgement is over 750 ms old.
    /// TimeSpan.MaxValue, meaning no acknowledgement yet, always counts as stale.
    /// </summary>
    public static bool ShouldMirrorToRelay(bool directValidated, bool latencySensitive, TimeSpan sinceLastDataAcknowledgement) =>
        !directValidated || (latencySensitive && sinceLastDataAcknowledgement > AcknowledgementFreshness);
}
