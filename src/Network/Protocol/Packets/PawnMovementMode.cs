/*
 * How a pawn is moving: walking, running, or crouching.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public enum PawnMovementMode : int
{
    Walk,
    Run,
    Crouch
}
