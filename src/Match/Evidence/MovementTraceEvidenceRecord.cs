/*
 * Immutable value types for movement trace evidence: two identically shaped per-peer pose samples
 * stamped with server tick and round time, plus a query.
 */
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Evidence;

internal readonly record struct MovementTraceEvidenceRecord(
    int PeerId,
    Vector3 Position,
    float Yaw,
    PawnMovementMode MovementMode,
    ulong ServerTick,
    uint RoundMs);

internal readonly record struct MovementTraceEvidenceEntry(
    int PeerId,
    Vector3 Position,
    float Yaw,
    PawnMovementMode MovementMode,
    ulong ServerTick,
    uint RoundMs);

/// <summary>
/// Describes a sphere and a round-time window; PeerId defaults to null so callers may leave it out.
/// </summary>
internal readonly record struct MovementTraceEvidenceQuery(
    Vector3 Center,
    float Radius,
    uint FromRoundMs,
    uint ToRoundMs,
    int? PeerId = null);
