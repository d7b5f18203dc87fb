using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Rules.Server;

/// <summary>
/// Facts about one death, taken by the server when it happens: who died and by whose hand, where
/// the body lies and how it faces, what the victim wore, and when.
/// </summary>
internal readonly record struct ServerDeathContext(
    int VictimPeerId,
    int KillerPeerId,
    DeathCause Cause,
    Vector3 BodyPosition,
    float BodyYaw,
    WardrobeGarmentEntry[] Garments,
    ulong KilledAtServerTick,
    uint KilledAtRoundMs);
