using System;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.Game.Pawn;

/// <summary>
/// Transform, voice and inventory methods are published on the Godot main thread.
/// Consumers should hold the narrowest contract they need. Pawn-local systems own
/// prediction, smoothing, input playback and presentation separately.
/// </summary>
public interface IPawnRuntime
{
    /// <summary>
    /// Aggregate of every pawn-facing contract; consumers should take one sub-contract instead of
    /// the whole runtime.
    /// </summary>
    IMatchClientRuntime ClientRuntime { get; }
    INetTransport Transport { get; }
    IPawnNetworkTicks NetworkTicks { get; }
    IPawnWorldRuntime World { get; }
    IPawnPlayerRoster Players { get; }
    IPawnInventoryRuntime Inventory { get; }
    IPawnMurderRules MurderRules { get; }
    IPawnTransformRuntime Transforms { get; }
    IPawnFootstepRuntime Footsteps { get; }
    IPawnVoiceRuntime Voice { get; }
    IPawnWardrobeRuntime Wardrobe { get; }
    bool IsInputBlocked { get; }
    MatchPhase CurrentPhase { get; }
    /// <summary>
    /// Phase and scene are read as current values; listeners get no change event for them through
    /// this interface.
    /// </summary>
    MatchSceneId CurrentSceneId { get; }
}

/// <summary>
/// How the local pawn applies a server transform correction.
/// </summary>
public enum LocalTransformCorrectionMode
{
    HardSnap,
    SoftVisual,
}

/// <summary>
/// Outline shown around players in the lobby; None means no outline at all rather than not ready.
/// </summary>
public enum LobbyReadyOutlineState
{
    None,
    NotReady,
    Ready,
}

public interface IPawnNetworkTicks
{
    /// <summary>
    /// Raised once per network tick with no payload; handlers read current state themselves.
    /// </summary>
    event Action Tick;
}
