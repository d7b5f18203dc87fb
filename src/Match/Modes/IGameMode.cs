/*
 * Defines a game mode: its id, display name, world scene, ordered phase sequence and minimum
 * player count.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using System;
using System.Collections.Generic;

namespace ButlersMansion.Match.Modes;

public interface IGameMode
{
    string Id { get; }
    string DisplayName { get; }
    string WorldScenePath { get; }
    MatchPhase[] PhaseSequence { get; }
    int MinPlayers { get; }
    /// <summary>
    /// Roles are not returned; the mode hands each one out through the grantRole callback, using
    /// the random source it is given.
    /// </summary>
    void AssignRoles(IReadOnlyList<MatchPlayer> players, Random rng, Action<int, Role> grantRole);
}
