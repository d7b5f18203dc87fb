namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Inbound rejection reasons that do not need to be forwarded to registered handlers.
/// </summary>
public enum PacketReceiveFailureReason
{
    /// <summary>
    /// These failures are dropped before dispatch and never reach handlers.
    /// </summary>
    None,
    Empty,
    UnknownPacketId,
    WrongDirection,
    Oversized
}
