using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Occupancy;

/// <summary>
/// Server-authoritative spot one player at a time occupies. A tap by anyone enters a free spot and
/// a tap by the occupant leaves it; the occupant's pawn is held at the occupied pose and put at the
/// first clear exit pose on leaving. The state packet carries the occupant, and the exit pose once
/// the spot is empty again, so clients can place the pawn that left.
/// </summary>
public abstract class ServerOccupancySpot :
    IServerWorldObject,
    IInteractableTap,
    IServerPlayerOccupancy,
    IServerWorldObjectLooseInteraction,
    IServerWorldObjectLooseInteractionGate,
    IServerWorldObjectResettable
{
    /// <summary>
    /// How long a peer that just left must wait before entering again, so a held or repeated tap
    /// does not bounce it in and out.
    /// </summary>
    public const ulong ReentryCooldownMs = 1000;

    public static readonly GameplayActionId EnterActionId = new("occupancy.enter");
    public static readonly GameplayActionId ExitActionId = new("occupancy.exit");

    private readonly Dictionary<int, ulong> _reentryAllowedAtMs = new();

    protected ServerOccupancySpot(
        string id,
        Vector3 position,
        PlayerWorldPose occupiedPose,
        IReadOnlyList<PlayerWorldPose> exitPoses,
        string enterVerb,
        string exitVerb,
        float looseInteractionRadius)
    {
        Id = id;
        Position = position;
        OccupiedPose = occupiedPose;
        ExitPoses = exitPoses ?? [];
        // Blank verbs fall back to defaults so the prompt never shows empty.
        EnterVerb = string.IsNullOrWhiteSpace(enterVerb) ? "Enter" : enterVerb;
        ExitVerb = string.IsNullOrWhiteSpace(exitVerb) ? "Leave" : exitVerb;
        LooseInteractionRadius = looseInteractionRadius;
    }

    public string Id { get; }
    public Vector3 Position { get; }
    public PlayerWorldPose OccupiedPose { get; }
    public IReadOnlyList<PlayerWorldPose> ExitPoses { get; }
    public string EnterVerb { get; }
    public string ExitVerb { get; }
    public float LooseInteractionRadius { get; }

    /// <summary>The occupant's peer id; 0 when the spot is empty.</summary>
    public int OccupantPeerId { get; private set; }

    /// <summary>Where the last occupant was put on leaving; null while occupied or if it was not moved.</summary>
    public PlayerWorldPose? LastExitPose { get; private set; }

    public virtual InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
            return null;
        // A spot held by someone else offers nothing; the occupant is offered the way out.
        if (OccupantPeerId != 0 && OccupantPeerId != ctx.PeerId)
            return null;
        return InteractionDescriptor.Tap(OccupantPeerId == ctx.PeerId ? ExitVerb : EnterVerb);
    }

    /// <summary>The hub's tap; runs the runtime tap below.</summary>
    public virtual void OnTap(int peerId, WorldObjects hub) => OnTap(peerId, (IServerWorldRuntime)hub);

    /// <summary>The occupant's tap leaves, anyone else's tap tries to enter; the result goes back to the tapping peer.</summary>
    public virtual void OnTap(int peerId, IServerWorldRuntime hub)
    {
        GameplayActionResult result = OccupantPeerId == peerId
            ? ServerTryExitOccupancy(peerId, hub)
            : ServerTryEnterOccupancy(peerId, hub);
        hub.ReportActionResult(peerId, result);
    }

    /// <summary>
    /// Enters the spot when the default player action is allowed, the spot is free and the peer's
    /// re-entry cooldown is over. Any other spot the peer holds is released first.
    /// </summary>
    public GameplayActionResult ServerTryEnterOccupancy(int peerId, IServerWorldRuntime hub, GameplayActionId enterActionId = default)
    {
        var actionId = enterActionId.Value is null ? EnterActionId : enterActionId;
        var context = hub.BuildGameplayActionContext(peerId, Id);
        var decision = GameplayActionPolicy.FirstBlocked(
            GameplayActionPolicy.CanUseDefaultPlayerAction(context),
            GameplayActionPolicy.RequireUnoccupied(OccupantPeerId));
        if (!decision.Allowed)
            return GameplayActionResult.FromDecision(actionId, decision);
        if (_reentryAllowedAtMs.TryGetValue(peerId, out var allowedAt) && Time.GetTicksMsec() < allowedAt)
            return GameplayActionResult.Blocked(actionId, GameplayActionBlockReason.Cooldown);

        hub.ServerReleaseOccupancyForPeer(peerId, Id);
        OccupantPeerId = peerId;
        LastExitPose = null;
        hub.ServerForceTransform(peerId, OccupiedPose);
        hub.Broadcast(BuildStatePacket());
        Log.Info("World", $"Peer {peerId} entered '{Id}'");
        return GameplayActionResult.Success(actionId, GameplayActionEffects.WorldState | GameplayActionEffects.PlayerTransform);
    }

    /// <summary>
    /// Leaves the spot. An elevated exit only needs the peer to be the occupant; otherwise the
    /// default player action must be allowed too.
    /// </summary>
    public GameplayActionResult ServerTryExitOccupancy(
        int peerId,
        IServerWorldRuntime hub,
        bool allowElevatedAction = false,
        GameplayActionId exitActionId = default)
    {
        var actionId = exitActionId.Value is null ? ExitActionId : exitActionId;
        var decision = GameplayActionPolicy.RequireOccupant(peerId, OccupantPeerId);
        if (!allowElevatedAction)
        {
            var context = hub.BuildGameplayActionContext(peerId, Id);
            decision = GameplayActionPolicy.FirstBlocked(GameplayActionPolicy.CanUseDefaultPlayerAction(context), decision);
        }

        if (!decision.Allowed)
            return GameplayActionResult.FromDecision(actionId, decision);

        ServerExitOccupant(peerId, hub);
        return GameplayActionResult.Success(actionId, GameplayActionEffects.WorldState | GameplayActionEffects.PlayerTransform);
    }

    /// <summary>The hub's release (disconnect, death, scene swap, wardrobe exit); records the cooldown.</summary>
    public virtual void ServerExitOccupant(int peerId, WorldObjects hub, bool teleportToExit) =>
        ServerExitOccupant(peerId, (IServerWorldRuntime)hub, teleportToExit);

    /// <summary>
    /// Empties the spot if <paramref name="peerId"/> holds it. With <paramref name="teleportToExit"/>
    /// the pawn is forced to the first clear exit pose (the first one when none is clear).
    /// </summary>
    protected void ServerExitOccupant(int peerId, IServerWorldRuntime hub, bool teleportToExit = true, bool recordCooldown = true)
    {
        if (peerId == 0 || OccupantPeerId != peerId)
            return;

        OccupantPeerId = 0;
        LastExitPose = null;
        if (recordCooldown)
            _reentryAllowedAtMs[peerId] = Time.GetTicksMsec() + ReentryCooldownMs;
        if (teleportToExit && ExitPoses.Count > 0)
        {
            if (!hub.ServerTryChooseUnblockedPawnPose(ExitPoses, out var exitPose))
                Log.Warn("World", $"Every exit of '{Id}' is blocked; peer {peerId} leaves at the first one");
            LastExitPose = exitPose;
            hub.ServerForceTransform(peerId, exitPose);
        }

        hub.Broadcast(BuildStatePacket());
        Log.Info("World", $"Peer {peerId} left '{Id}'");
    }

    public bool TryGetOccupantPose(int peerId, out PlayerWorldPose pose)
    {
        if (peerId != 0 && OccupantPeerId == peerId)
        {
            pose = OccupiedPose;
            return true;
        }

        pose = default;
        return false;
    }

    /// <summary>Only the occupant may reach the spot by distance, e.g. to leave from a pinned view.</summary>
    public bool CanUseLooseInteraction(int peerId, in InteractionContext ctx) =>
        OccupancyLooseInteractionPolicy.CanUseLooseInteraction(peerId, OccupantPeerId);

    public virtual IPacket BuildStatePacket()
    {
        var packet = new OccupancySpotStatePacket
        {
            ObjectId = Id,
            OccupantPeerId = OccupantPeerId,
        };

        // The exit pose is sent only when empty, so clients can place the player who just left.
        if (OccupantPeerId == 0 && LastExitPose is { } exit)
        {
            packet.HasExitPose = true;
            packet.ExitX = exit.Position.X;
            packet.ExitY = exit.Position.Y;
            packet.ExitZ = exit.Position.Z;
            packet.ExitYaw = exit.Yaw;
            packet.ExitPitch = exit.Pitch;
            packet.ExitIsCrouching = exit.IsCrouching;
        }

        return packet;
    }

    /// <summary>Empties the spot and forgets exit poses and cooldowns; nothing is broadcast here.</summary>
    public virtual void ResetWorldObjectState()
    {
        OccupantPeerId = 0;
        LastExitPose = null;
        _reentryAllowedAtMs.Clear();
    }
}
