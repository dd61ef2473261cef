using System.Security.Cryptography;
using PritaLio.Protocol;

namespace CyneLio.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Keys are random on every run so no assertion can depend on a particular key. OtherKey exists
    /// only to show that a frame made under Key is refused under a second, independent key.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    private static readonly byte[] OtherKey = RandomNumberGenerator.GetBytes(32);
    private static readonly Guid Pair = Guid.NewGuid();

    [Fact]
    public void RelayFrameRoundTripsAndRefusesTamperingOrWrongKey()
    {
        // The buffer is sized to MaximumFrameSize, so the only reason the encode at the end of
        // this test can fail is the payload length.
        var buffer = new byte[RelayFrameCodec.MaximumFrameSize];
        Assert.True(RelayFrameCodec.TryEncode(RelayFrameType.Data, EndpointRole.Client, Pair, 7, 9, "hello"u8, Key, buffer, out var written));
        var datagram = buffer.AsSpan(0, written).ToArray();
        Assert.True(RelayFrameCodec.TryDecode(datagram, Key, out var frame));
        Assert.Equal((RelayFrameType.Data, EndpointRole.Client, Pair, 7UL, 9UL), (frame.Header.Type, frame.Header.Role, frame.Header.PairId, frame.Header.Epoch, frame.Header.Sequence));
        Assert.Equal("hello"u8.ToArray(), frame.Payload);
        Assert.False(RelayFrameCodec.TryDecode(datagram, OtherKey, out _));
        // This flips one bit in the first byte past the header. Decoding must then fail, so the
        // bytes after the header are covered by the key check.
        datagram[RelayFrameCodec.HeaderSize] ^= 1;
        Assert.False(RelayFrameCodec.TryDecode(datagram, Key, out _));
        // A payload one byte over MaximumPayloadSize is refused even though the buffer could hold
        // a maximum-size frame.
        Assert.False(RelayFrameCodec.TryEncode(RelayFrameType.Data, EndpointRole.Client, Pair, 7, 9, new byte[RelayFrameCodec.MaximumPayloadSize + 1], Key, buffer, out _));
    }

    [Fact]
    public void DirectPathControlAuthenticatesOnlyWithItsKey()
    {
        var buffer = new byte[DirectPathControlCodec.DatagramSize];
        var session = Guid.NewGuid();
        Assert.True(DirectPathControlCodec.TryEncode(DirectPathControlType.Probe, EndpointRole.Exit, Pair, session, 3, 4, Key, buffer, out _));
        Assert.True(DirectPathControlCodec.IsControlDatagram(buffer));
        Assert.True(DirectPathControlCodec.TryAuthenticate(buffer, Key, out var header));
        Assert.Equal((DirectPathControlType.Probe, EndpointRole.Exit, session), (header.Type, header.Role, header.SessionId));
        Assert.False(DirectPathControlCodec.TryAuthenticate(buffer, OtherKey, out _));
        // A single flipped bit at offset 50 must fail authentication under the right key.
        buffer[50] ^= 1;
        Assert.False(DirectPathControlCodec.TryAuthenticate(buffer, Key, out _));
        // Relay is refused as the sender role of a direct-path control datagram, while Exit is
        // accepted.
        Assert.False(DirectPathControlCodec.TryEncode(DirectPathControlType.Probe, EndpointRole.Relay, Pair, session, 3, 4, Key, buffer, out _));
    }

    [Fact]
    public void DiagnosticDatagramsEncodeAndAuthenticate()
    {
        var control = new byte[DirectPathDiagnosticControlCodec.DatagramSize];
        var run = Guid.NewGuid();
        // The arguments 2, 10 and 20 come back as Parameter, Value1 and Value2, which pins down
        // their order in the encode call.
        Assert.True(DirectPathDiagnosticControlCodec.TryEncode(DirectPathDiagnosticControlType.ReverseRunResult, EndpointRole.Client, 2, Pair, Guid.NewGuid(), run, 1, 1, 10, 20, Key, control, out _));
        Assert.True(DirectPathDiagnosticControlCodec.TryAuthenticate(control, Key, out var header));
        Assert.Equal((run, 10UL, 20UL, (byte)2), (header.RunId, header.Value1, header.Value2, header.Parameter));
        Assert.False(DirectPathDiagnosticControlCodec.TryAuthenticate(control, OtherKey, out _));
        // A single flipped bit at offset 80 must fail authentication.
        control[80] ^= 1;
        Assert.False(DirectPathDiagnosticControlCodec.TryAuthenticate(control, Key, out _));

        var data = new byte[DirectPathDiagnosticDataCodec.DatagramSize];
        Assert.True(DirectPathDiagnosticDataCodec.TryEncodeHeader(EndpointRole.Exit, 3, DirectPathDiagnosticMode.FourSocketsFourLanes, run, 5, 6, data));
        Assert.True(DirectPathDiagnosticDataCodec.TryDecode(data, out var dataHeader));
        Assert.Equal((EndpointRole.Exit, (byte)3, 6UL), (dataHeader.Role, dataHeader.Lane, dataHeader.Sequence));
        // In FourSocketsFourLanes mode lane 3 is accepted and lane 4 is refused, so lanes run from
        // 0 to 3.
        Assert.False(DirectPathDiagnosticDataCodec.TryEncodeHeader(EndpointRole.Exit, 4, DirectPathDiagnosticMode.FourSocketsFourLanes, run, 5, 6, data));
    }

    [Fact]
    public void ReplayWindowRefusesRepeatsAndTooOldSequences()
    {
        // Out-of-order sequences are accepted once each, and age is measured from the highest
        // sequence seen. With 200 as the highest, 73 (127 behind) is accepted and 72 (128 behind)
        // is refused. 30 is accepted only because it was still inside the window when 100 was the
        // highest.
        var window = new ReplayWindow();
        Assert.True(window.TryAccept(100));
        Assert.False(window.TryAccept(100));
        Assert.True(window.TryAccept(30));
        Assert.False(window.TryAccept(30));
        Assert.True(window.TryAccept(200));
        Assert.False(window.TryAccept(72));
        Assert.True(window.TryAccept(73));
        Assert.False(window.TryAccept(0));
    }

    [Fact]
    public void EpochReplayWindowRefusesRetiredEpochs()
    {
        // Sequences are tracked per epoch, so sequence 5 is new again in epoch 2. Once epoch 2 is
        // seen, epoch 1 is refused even for an unused sequence such as 6.
        var window = new EpochReplayWindow();
        Assert.True(window.TryAccept(1, 5));
        Assert.False(window.TryAccept(1, 5));
        Assert.True(window.TryAccept(2, 5));
        Assert.False(window.TryAccept(1, 6));
        Assert.True(window.TryAccept(2, 6));
    }
}
