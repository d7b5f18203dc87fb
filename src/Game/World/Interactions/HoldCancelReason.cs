/*
 * Byte-sized reasons why a hold interaction ended before it completed.
 */
namespace ButlersMansion.Game.World.Interactions;

public enum HoldCancelReason : byte
{
    ClientReleased,
    LookAway,
    TargetInvalidated,
    PlayerDied,
    PhaseEnded,
    PlayerDisconnected
}
