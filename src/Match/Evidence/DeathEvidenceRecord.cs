/*
 * Immutable value record of one death: body, killer and victim peers, placement, cause and timing.
 */
using ButlersMansion.Match.Rules.State;
using Godot;

namespace ButlersMansion.Match.Evidence;

internal readonly record struct DeathEvidenceRecord(
    int BodyId,
    int KillerPeerId,
    int VictimPeerId,
    Vector3 Position,
    float Yaw,
    DeathCause Cause,
    ulong ServerTick,
    uint RoundMs);
