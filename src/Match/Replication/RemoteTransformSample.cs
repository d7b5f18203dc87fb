/*
 * Holds one timestamped snapshot of a replicated character's pose, view direction and movement
 * state.
 */
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Replication;

/// <summary>
/// Record struct equality compares every field, TimeMs included.
/// </summary>
public record struct RemoteTransformSample(
    Vector3 Position,
    float Yaw,
    float Pitch,
    bool IsCrouching,
    PawnMovementMode MovementMode,
    bool IsMovingOnFloor,
    Vector2 LocomotionBlend,
    Vector3 ViewOrigin,
    Vector3 ViewForward,
    ulong TimeMs);
