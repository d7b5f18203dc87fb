using Godot;

namespace ButlersMansion.Game.World.Props.Hiding;

/// <summary>
/// Resolves the attack target for a player hidden inside a barrel.
/// Barrels expose their visible top only while the occupant is actively peeking.
/// </summary>
public static class BarrelMurderTargetPolicy {
    public static readonly Vector3 PeekHitboxSize = new(0.7f, 0.65f, 0.7f);

    public static bool TryResolve(
        int occupantPeerId,
        int peerId,
        bool isPeeking,
        Vector3 occupiedPosition,
        float occupiedYaw,
        Vector3 peekHitboxCenter,
        out ServerMurderTarget target) {
        // Only the occupant can be resolved as a target; any other peer returns false with a
        // default target.
        if (occupantPeerId != peerId) {
            target = default;
            return false;
        }

        // A peeking occupant is exposed at the peek hitbox (0.7 x 0.65 x 0.7 around
        // peekHitboxCenter); otherwise the target is hidden at the occupied pose.
        target = isPeeking
            ? ServerMurderTarget.Exposed(peekHitboxCenter, PeekHitboxSize, occupiedPosition, occupiedYaw)
            : ServerMurderTarget.Hidden(occupiedPosition, occupiedYaw);
        return true;
    }
}
