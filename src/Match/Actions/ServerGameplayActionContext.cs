using System;
using ButlersMansion.Game.Items;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;

namespace ButlersMansion.Match.Actions;

/// <summary>
/// Server-side facts about one actor at the moment an action is checked. A value snapshot: later
/// changes to the match are not reflected in it.
/// </summary>
public readonly record struct ServerGameplayActionContext(
    int ActorPeerId,
    string TargetId,
    bool ActorKnown,
    bool ActorAlive,
    MatchPhase Phase,
    MatchSceneId Scene,
    string[] Capabilities)
{
    /// <summary>
    /// Compares normalized capability names, as <see cref="ItemDefinition.HasCapability"/> does, so
    /// a blank requirement always passes.
    /// </summary>
    public bool HasCapability(string capability)
    {
        string? normalized = ItemDefinition.NormalizeCapability(capability);
        return normalized is null
            || Array.IndexOf(Capabilities ?? Array.Empty<string>(), normalized) >= 0;
    }

    /// <summary>
    /// Reads the roster, phase, scene and the actor's equipped capabilities. A peer missing from
    /// the roster is unknown and not alive.
    /// </summary>
    public static ServerGameplayActionContext FromMatch(int actorPeerId, string targetId, Match match)
    {
        var player = match.Players.Find(actorPeerId);
        return new ServerGameplayActionContext(
            actorPeerId,
            targetId ?? string.Empty,
            player != null,
            player?.IsAlive ?? false,
            match.PhaseMachine.Current.Id,
            match.SceneDirector.CurrentSceneId,
            match.Inventory.GetEquippedCapabilities(actorPeerId));
    }
}
