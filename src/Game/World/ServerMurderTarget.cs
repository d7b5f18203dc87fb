/*
 * Describes a target's body position and yaw on the server, with a hitbox that is filled in only
 * when the target is exposed.
 */
using Godot;

namespace ButlersMansion.Game.World;

public readonly record struct ServerMurderTarget(
    bool IsExposed,
    Vector3 HitboxCenter,
    Vector3 HitboxSize,
    Vector3 BodyPosition,
    float BodyYaw)
{
    public static ServerMurderTarget Exposed(Vector3 hitboxCenter, Vector3 hitboxSize, Vector3 bodyPosition, float bodyYaw) =>
        new(true, hitboxCenter, hitboxSize, bodyPosition, bodyYaw);

    /// <summary>
    /// Hidden targets keep position and yaw but have a zero hitbox, so check IsExposed before using
    /// it.
    /// </summary>
    public static ServerMurderTarget Hidden(Vector3 bodyPosition, float bodyYaw) =>
        new(false, Vector3.Zero, Vector3.Zero, bodyPosition, bodyYaw);
}
