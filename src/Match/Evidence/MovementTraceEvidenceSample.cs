using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Evidence;

/// <summary>
/// Minimal accepted transform needed for distance-based recording policy.
/// </summary>
/// <param name="Position">Accepted position.</param>
/// <param name="Yaw">Accepted yaw.</param>
/// <param name="MovementMode">Accepted locomotion mode.</param>
/// <param name="IsMovingOnFloor">Whether accepted floor movement is active.</param>
internal readonly record struct MovementTraceEvidenceSample(
    int PeerId,
    Vector3 Position,
    float Yaw,
    PawnMovementMode MovementMode,
    bool IsMovingOnFloor,
    ulong ServerTick,
    uint RoundMs);

/// <summary>
/// Distance knobs for normal spacing and reset-based teleport detection.
/// </summary>
/// <param name="SpacingMeters">Required travel distance before a position sample is recorded.</param>
/// <param name="TeleportResetDistance">Distance that triggers a post-seed bucket reset.</param>
internal readonly record struct MovementTraceSamplingSettings(
    float SpacingMeters,
    float TeleportResetDistance);
