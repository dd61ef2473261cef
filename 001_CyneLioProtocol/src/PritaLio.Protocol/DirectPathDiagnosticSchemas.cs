/*
 * Byte codes for the three diagnostic socket and lane layouts and for the diagnostic control
 * messages; the mode byte is written at offset 7 by DirectPathDiagnosticDataCodec and validated
 * there.
 */
namespace PritaLio.Protocol;

public enum DirectPathDiagnosticMode : byte
{
    SingleSocketSingleLane = 0x01,
    SingleSocketFourLogicalLanes = 0x02,
    FourSocketsFourLanes = 0x03
}

public enum DirectPathDiagnosticControlType : byte
{
    Prepare = 0x01,
    PrepareAcknowledgement = 0x02,
    LaneHello = 0x03,
    LanePunch = 0x04,
    LaneReady = 0x05,
    RunStart = 0x06,
    RunReady = 0x07,
    RunStop = 0x08,
    RunResult = 0x09,
    Complete = 0x0A,
    Cancel = 0x0B,
    LanesReady = 0x0C,
    LanesReadyAcknowledgement = 0x0D,
    ReverseRunStart = 0x0E,
    ReverseRunReady = 0x0F,
    ReverseRunStop = 0x10,
    ReverseRunResult = 0x11
}
