/*
 * Stateless movement rules: ShouldRun gates running on allowed input, not crouching and the held
 * run key, and ResolveMode lets crouching override running.
 */
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Pawn;

public static class PawnMovementRules
{
    public static bool ShouldRun(bool inputAllowed, bool isCrouching, bool runHeld) =>
        inputAllowed && !isCrouching && runHeld;

    public static PawnMovementMode ResolveMode(bool isCrouching, bool isRunning)
    {
        // Crouch wins even when isRunning is true.
        if (isCrouching)
            return PawnMovementMode.Crouch;
        return isRunning ? PawnMovementMode.Run : PawnMovementMode.Walk;
    }
}
