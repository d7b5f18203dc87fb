/*
 * Byte-backed reasons an interaction request is rejected, with None as the zero value.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public enum InteractionRejectReason : byte
{
    None,
    UnknownObject,
    BlockedByPolicy,
    NonInteractable,
    NoDescriptor,
    KindMismatch,
    MissingImplementation,
    MovementSampleRejected,
    RaycastMiss,
    MissingActionMenu,
    UnknownAction,
    UnsupportedMenuHold,
}
