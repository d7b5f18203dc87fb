using System.Collections.Generic;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Occupancy;

/// <summary>
/// Scene node of a spot one player can occupy (wardrobe, keyhole, ...). The server object it
/// creates owns who sits here; this node mirrors the replicated occupancy onto the pawns: the
/// occupant is locked to the occupied pose, and a leaving occupant is released at the exit pose
/// the state packet carries.
/// </summary>
[Tool]
[GlobalClass]
public abstract partial class OccupancySpotObject : InteractableObject, IClientPlayerOccupancySpot
{
    [ExportGroup("Occupancy")]
    [Export] public string EnterVerb { get; set; } = "Enter";
    [Export] public string ExitVerb { get; set; } = "Leave";

    /// <summary>Animation the occupant's pawn plays while seated here; empty plays none.</summary>
    [Export] public string OccupiedAnimationName { get; set; } = string.Empty;
    [Export] public bool OccupiedPoseIsCrouched { get; set; }
    [Export] public bool LockYaw { get; set; } = true;
    [Export] public bool LockPitch { get; set; }

    /// <summary>How far the occupant may turn the view left or right; 0 allows no turning.</summary>
    [Export(PropertyHint.Range, "0,180,1")] public float OccupiedYawLookLimitDegrees { get; set; }

    /// <summary>
    /// Extra reach for the occupant's own taps, so the occupant can leave even when its pinned
    /// view ray does not hit the spot.
    /// </summary>
    [Export(PropertyHint.Range, "0,3,0.05")] public float LooseInteractionRadius { get; set; }

    /// <summary>Node3D whose global position and rotation give the occupied pose.</summary>
    [Export] public NodePath OccupiedAnchorPath { get; set; } = new("OccupiedAnchor");

    /// <summary>Node3Ds giving the exit poses, tried in order until one is clear.</summary>
    [Export] public Godot.Collections.Array<NodePath> ExitAnchorPaths { get; set; } = new() { new NodePath("ExitAnchor") };

    private IClientWorldRuntime? _occupancyRuntime;

    /// <summary>Occupant as last applied from the replicated state on this peer; 0 when empty.</summary>
    public int OccupantPeerId { get; private set; }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;

        // Kept so _ExitTree unsubscribes from the runtime it subscribed to.
        _occupancyRuntime = ClientWorldRuntime;
        if (_occupancyRuntime is null)
            return;

        _occupancyRuntime.StateChanged += OnOccupancyStateChanged;
        // A spot that enters the tree after its state arrived (late join) applies it now.
        if (_occupancyRuntime.TryGetClientState(EffectiveObjectId, out var state)
            && state is IPlayerOccupancyExitStatePacket occupancy)
        {
            ApplyOccupancyState(occupancy);
        }
    }

    public override void _ExitTree()
    {
        if (_occupancyRuntime is not null)
            _occupancyRuntime.StateChanged -= OnOccupancyStateChanged;
        _occupancyRuntime = null;
        base._ExitTree();
    }

    /// <summary>
    /// The occupant is offered the exit verb, anyone else the enter verb while the spot is free;
    /// dead players and everyone but the occupant of a taken spot get nothing.
    /// </summary>
    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
            return null;
        if (OccupantPeerId != 0 && OccupantPeerId != ctx.PeerId)
            return null;
        return InteractionDescriptor.Tap(OccupantPeerId == ctx.PeerId ? ExitVerb : EnterVerb, DisplayName);
    }

    /// <summary>Locks the pawn to the occupied pose with this spot's look limits and animation.</summary>
    public virtual void ApplyPlacementToPawn(PlayerPawn pawn)
    {
        pawn.ApplyPlacementLock(
            EffectiveObjectId,
            ResolvePose(OccupiedAnchorPath, OccupiedPoseIsCrouched),
            LockYaw,
            LockPitch,
            Mathf.DegToRad(OccupiedYawLookLimitDegrees),
            OccupiedAnimationName);
    }

    /// <summary>Runs after each occupancy state for this spot was applied to the pawns.</summary>
    protected virtual void OnOccupancyStateApplied(IPlayerOccupancyExitStatePacket state)
    {
    }

    /// <summary>
    /// Pose of the node at <paramref name="anchorPath"/>: its global position, its yaw and its
    /// pitch. A missing anchor falls back to this spot's own transform.
    /// </summary>
    protected PlayerWorldPose ResolvePose(NodePath anchorPath, bool isCrouching)
    {
        Node3D anchor = (string.IsNullOrWhiteSpace(anchorPath.ToString()) ? null : GetNodeOrNull<Node3D>(anchorPath)) ?? this;
        var rotation = anchor.GlobalRotation;
        return new PlayerWorldPose(anchor.GlobalPosition, rotation.Y, rotation.X, isCrouching);
    }

    /// <summary>
    /// Standing poses of the exit anchors that resolve, in order; the spot's own pose when none
    /// does, so the server always has somewhere to put a leaving occupant.
    /// </summary>
    protected PlayerWorldPose[] ResolveExitPoses()
    {
        var poses = new List<PlayerWorldPose>();
        foreach (var path in ExitAnchorPaths)
        {
            if (!string.IsNullOrWhiteSpace(path.ToString()) && GetNodeOrNull<Node3D>(path) is not null)
                poses.Add(ResolvePose(path, false));
        }

        if (poses.Count == 0)
            poses.Add(ResolvePose(new NodePath(), false));
        return poses.ToArray();
    }

    /// <summary>The pawn owned by <paramref name="peerId"/> on this peer, or null.</summary>
    protected PlayerPawn? FindPawn(int peerId)
    {
        if (peerId == 0 || !IsInsideTree())
            return null;
        foreach (var node in GetTree().GetNodesInGroup(PlayerPawn.GroupName))
        {
            if (node is PlayerPawn pawn && pawn.OwnerPeerId == peerId && GodotObject.IsInstanceValid(pawn))
                return pawn;
        }

        return null;
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(OccupiedAnchorPath.ToString()))
            warnings.Add("OccupiedAnchorPath is empty; the spot's own transform is the occupied pose.");
        else if (GetNodeOrNull<Node3D>(OccupiedAnchorPath) is null)
            warnings.Add($"OccupiedAnchorPath '{OccupiedAnchorPath}' does not point to a Node3D.");

        if (ExitAnchorPaths.Count == 0)
            warnings.Add("ExitAnchorPaths is empty; occupants leave at the spot's own position.");
        for (var i = 0; i < ExitAnchorPaths.Count; i++)
        {
            if (GetNodeOrNull<Node3D>(ExitAnchorPaths[i]) is null)
                warnings.Add($"ExitAnchorPaths[{i}] '{ExitAnchorPaths[i]}' does not point to a Node3D.");
        }

        if (string.IsNullOrWhiteSpace(EnterVerb))
            warnings.Add("EnterVerb is empty.");
        if (string.IsNullOrWhiteSpace(ExitVerb))
            warnings.Add("ExitVerb is empty.");
        return warnings.ToArray();
    }

    private void OnOccupancyStateChanged(string id, IWorldObjectStatePacket packet)
    {
        if (id != EffectiveObjectId || packet is not IPlayerOccupancyExitStatePacket occupancy)
            return;
        ApplyOccupancyState(occupancy);
    }

    /// <summary>
    /// Releases the previous occupant (at the exit pose when the packet has one) and places the new
    /// one; a repeated state for the same occupant leaves the pawns alone.
    /// </summary>
    private void ApplyOccupancyState(IPlayerOccupancyExitStatePacket state)
    {
        var previous = OccupantPeerId;
        OccupantPeerId = state.OccupantPeerId;
        if (previous != state.OccupantPeerId)
        {
            if (previous != 0)
            {
                PlayerWorldPose? exitPose = state.HasExitPose
                    ? new PlayerWorldPose(new Vector3(state.ExitX, state.ExitY, state.ExitZ), state.ExitYaw, state.ExitPitch, state.ExitIsCrouching)
                    : null;
                FindPawn(previous)?.ClearPlacementLock(EffectiveObjectId, exitPose);
            }

            if (state.OccupantPeerId != 0 && FindPawn(state.OccupantPeerId) is { } pawn)
                ApplyPlacementToPawn(pawn);
        }

        OnOccupancyStateApplied(state);
    }
}
