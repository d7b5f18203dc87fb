using System;

namespace ButlersMansion.Match.Query;

/// <summary>
/// One row of the watcher's player list: the per-slot live state
/// the provider exposes via the
/// <c>system/provider_players</c> provider tag. Born from
/// <see cref="Lifecycle.PlayerSnapshot"/> at the
/// <see cref="MatchRootInstanceSnapshotConverter"/> boundary-the
/// Match layer stays Godot-free and the converter is the only
/// place that consumes Godot types.
///
/// All the per-row fields are primitives so the record
/// equality-friendly per-instance default-PlayerList assertions in
/// the smoke script become trivial once the instance path populates the
/// field.
/// </summary>
/// <param name="PeerId">
/// Game-protocol peer id. <c>1</c> (COOP_HOST_PEER_ID) for the
/// host on the dedicated path. Stable for the slot's lifetime;
/// reused after Ended transitions to Open.
/// </param>
/// <param name="DisplayName">
/// Player name from the full game name box, not a truncated display
/// label. May contain UTF-8 multi-byte
/// characters; the encoder enforces the in-band byte budget.
/// </param>
/// <param name="IsAlive">
/// Player-alive state. Watcher display hint only;
/// host remains authoritative for death transitions.
/// </param>
/// <param name="IsReady">
/// Player-ready. Same caveat as <paramref name="IsAlive"/>.
/// </param>
/// <param name="IsLeader">
/// Leader-board flag. <c>true</c> when the player is the host
/// (the only ship-today source-matches the existing diagnostic
/// overlay's "Leader" chip, which is host-only). The game does
/// not yet have a separate owner-leader abstraction; once one
/// lands the converter will surface it here.
/// </param>
/// <param name="JoinedAtUtc">
/// Slot-claim wall clock; remains stable across Ready, InGame,
/// and Leaving transitions for the current occupant. Watcher display hint
/// only.
/// </param>
public sealed record QuerySnapshotPlayer(
    int PeerId,
    string DisplayName,
    bool IsAlive,
    bool IsReady,
    bool IsLeader,
    DateTimeOffset JoinedAtUtc);
