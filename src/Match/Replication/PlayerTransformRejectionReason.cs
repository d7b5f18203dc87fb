/*
 * Why a player transform update was rejected; None means it was accepted. The reasons cover
 * unknown or dead peers, stale updates and bad values.
 */
namespace ButlersMansion.Match.Replication;

public enum PlayerTransformRejectionReason
{
    None,
    UnknownPeer,
    DeadPeer,
    SceneTransition,
    StaleSequence,
    NonFinitePosition,
    PositionOutOfBounds,
    NonFiniteRotation,
    MovementTooLarge
}
