/*
 * Why a raw send failed at the transport level; None means it succeeded.
 */
namespace ButlersMansion.Network.Transport;

public enum RawSendFailureReason
{
    None,
    Oversized,
    InvalidState,
    UnknownPeer,
    NoServerPeer,
    TransportError
}
