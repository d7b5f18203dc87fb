namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Send rejection reasons that policy layers may act on without reading logs or transport enums.
/// </summary>
public enum PacketSendFailureReason
{
    /// <summary>
    /// EncodeFailed is the only protocol-level reason; the others mirror the raw transport
    /// failures.
    /// </summary>
    None,
    EncodeFailed,
    Oversized,
    InvalidState,
    UnknownPeer,
    NoServerPeer,
    TransportError
}
