using System.Collections.Generic;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Interactables.Door;

/// <summary>
/// Concrete keyhole OC: a spot pinned to a camera anchored at a keyhole
/// looking into a neighbouring room. While a peeker sits here, the
/// server also cancels the occupancy when the DoorObject at
/// <see cref="DoorPath"/> opens, and the peeker's local viewport shows a
/// vignette (plus a blackout when the spot at
/// <see cref="PairedPeekPath"/> on the other side is occupied too).
/// </summary>
[Tool]
[GlobalClass]
public partial class KeyholePeekObject : OccupancySpotObject
{
    /// <summary>
    /// NodePath from this peek to the DoorObject the occupancy should
    /// cancel on. Defaults to the parent node.
    /// </summary>
    [ExportGroup("Keyhole Peek")]
    [Export]
    public NodePath DoorPath { get; set; } = new("..");

    /// <summary>
    /// NodePath to the other peephole spot observing the same keyhole,
    /// for the both-sides blackout. Optional: leave empty for a peephole
    /// with no observer on the other side.
    /// </summary>
    [Export]
    public NodePath PairedPeekPath { get; set; } = new();

    /// <summary>
    /// NodePath to this spot's fixed Camera3D, pinned at the keyhole
    /// hole. Entering the spot pins the occupying pawn to it.
    /// </summary>
    [Export]
    public NodePath KeyholeCameraPath { get; set; } = new("PeekCamera");

    /// <summary>
    /// NodePath to the peeker-local CanvasLayer vignette overlay, shown
    /// only while the local pawn occupies this spot.
    /// </summary>
    [Export]
    public NodePath VignetteOverlayPath { get; set; } = new("VignetteOverlay");

    /// <summary>
    /// NodePath to the peeker-local CanvasLayer blackout overlay, shown
    /// only while the local pawn occupies this spot AND the paired
    /// peephole is also occupied.
    /// </summary>
    [Export]
    public NodePath BlackoutOverlayPath { get; set; } = new("BlackoutOverlay");

    /// <summary>
    /// Blend duration when the pawn is pinned to the keyhole camera.
    /// </summary>
    [Export(PropertyHint.Range, "0,2,0.05")]
    public float CameraEnterDurationSec { get; set; } = 0.35f;

    /// <summary>
    /// Blend duration when the pawn leaves the keyhole camera.
    /// </summary>
    [Export(PropertyHint.Range, "0,2,0.05")]
    public float CameraExitDurationSec { get; set; } = 0.25f;

    private Camera3D? _peekCamera;
    private DoorObject? _door;
    private CanvasLayer? _vignetteOverlay;
    private CanvasLayer? _blackoutOverlay;
    private string? _pairedPeekObjectId;
    private bool _pairedOccupied;

    /// <summary>
    /// The defaults make a fixed, standing view: no animation, yaw and pitch locked, and a zero yaw
    /// look limit. The pawn's view comes only from the pinned keyhole camera.
    /// </summary>
    public KeyholePeekObject()
    {
        EnterVerb = "Peek through keyhole";
        ExitVerb = "Stop peeking";
        OccupiedAnimationName = string.Empty;
        OccupiedPoseIsCrouched = false;
        LockYaw = true;
        LockPitch = true;
        OccupiedYawLookLimitDegrees = 0f;
        // A small radius means the prompt appears only close to the keyhole.
        LooseInteractionRadius = 0.5f;
        DisplayName = "Keyhole";
    }

    /// <summary>
    /// The server copy is built from values resolved now, including the door's object id. Later
    /// changes to DoorPath don't reach it.
    /// </summary>
    public override IServerWorldObject CreateServerObject()
    {
        return new ServerKeyholePeek(
            EffectiveObjectId,
            GlobalPosition,
            ResolvePose(OccupiedAnchorPath, OccupiedPoseIsCrouched),
            ResolveExitPoses(),
            EnterVerb,
            ExitVerb,
            LooseInteractionRadius,
            ResolveDoorObjectId());
    }

    /// <summary>
    /// Tap interaction with the keyhole's display name: the exit verb for
    /// the peer peeking, the enter verb otherwise. Returns null for a dead
    /// player, while another peer is peeking, or while nobody peeks and
    /// the door is open.
    /// </summary>
    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
        {
            return null;
        }

        // A peer id of 0 means the spot is empty. The lookup prefers the client world's latest
        // packet and otherwise falls back to the locally applied OccupantPeerId.
        var occupantPeer = TryGetOccupantPeerId(out var peerId) ? peerId : 0;
        if (occupantPeer != 0 && occupantPeer != ctx.PeerId)
        {
            // Another peer holds the spot, so this player gets no prompt at all rather than an
            // enter verb that would fail.
            return null;
        }

        // Nobody peeking and the door is open: nothing to peek through.
        if (occupantPeer == 0 && IsDoorOpen())
        {
            return null;
        }

        // Reached only when the spot is empty or held by this peer. The occupant sees the exit
        // verb, everyone else the enter verb.
        var verb = occupantPeer == ctx.PeerId ? ExitVerb : EnterVerb;
        return InteractionDescriptor.Tap(verb, DisplayName);
    }

    public override void _Ready()
    {
        base._Ready();
        // This is a [Tool] script. In the editor, node lookup, overlay hiding and runtime
        // subscription are all skipped.
        if (Engine.IsEditorHint())
        {
            return;
        }

        _peekCamera = string.IsNullOrWhiteSpace(KeyholeCameraPath)
            ? null
            : GetNodeOrNull<Camera3D>(KeyholeCameraPath);
        _door = string.IsNullOrWhiteSpace(DoorPath)
            ? null
            : GetNodeOrNull<DoorObject>(DoorPath);
        _vignetteOverlay = string.IsNullOrWhiteSpace(VignetteOverlayPath)
            ? null
            : GetNodeOrNull<CanvasLayer>(VignetteOverlayPath);
        _blackoutOverlay = string.IsNullOrWhiteSpace(BlackoutOverlayPath)
            ? null
            : GetNodeOrNull<CanvasLayer>(BlackoutOverlayPath);
        _pairedPeekObjectId = ResolvePairedPeekObjectId();

        // Both overlays start hidden so nothing shows before the occupancy state is known.
        // UpdateOverlays below sets them from the seeded state.
        if (_vignetteOverlay is not null)
        {
            _vignetteOverlay.Visible = false;
        }

        if (_blackoutOverlay is not null)
        {
            _blackoutOverlay.Visible = false;
        }

        if (ClientWorldRuntime is not null)
        {
            // Must be matched by the unsubscribe in _ExitTree. Otherwise the runtime keeps calling
            // into a node that has left the tree.
            ClientWorldRuntime.StateChanged += OnPairedSpotStateChanged;
        }

        // Seed from the client world's latest known state for the paired
        // spot (its Ready may have run before this one, in which case the
        // spawn snapshot already arrived).
        if (!string.IsNullOrEmpty(_pairedPeekObjectId)
            && ClientWorldRuntime is not null
            && ClientWorldRuntime.TryGetClientState(
                _pairedPeekObjectId!, out var pairedPacket)
            && pairedPacket is IPlayerOccupancyExitStatePacket pairedState)
        {
            // Infers "paired occupied" from the shared exit packet.
            _pairedOccupied = pairedState.OccupantPeerId != 0;
        }

        // Applies the seeded paired state and the current local occupancy in one pass. The initial
        // view is then right even if no further packet arrives.
        UpdateOverlays();
    }

    public override void _ExitTree()
    {
        // Matches the editor skip in _Ready: no subscription was made there, so none is removed.
        if (Engine.IsEditorHint())
        {
            base._ExitTree();
            return;
        }

        if (ClientWorldRuntime is not null)
        {
            ClientWorldRuntime.StateChanged -= OnPairedSpotStateChanged;
        }

        base._ExitTree();
    }

    /// <summary>
    /// Pin the arriving pawn to the keyhole camera before the base
    /// placement runs. Only locally authoritative pawns are pinned.
    /// </summary>
    public override void ApplyPlacementToPawn(PlayerPawn pawn)
    {
        // Pinning happens before base placement, so the placement runs with the pawn already on
        // the keyhole camera. Remote pawns are never pinned, because only the local screen looks
        // through the keyhole.
        if (pawn.IsLocalAuthority
            && _peekCamera is not null
            && GodotObject.IsInstanceValid(_peekCamera))
        {
            pawn.PinToExternalCamera(
                _peekCamera,
                CameraEnterDurationSec,
                CameraExitDurationSec);
        }

        base.ApplyPlacementToPawn(pawn);
    }

    protected override void OnOccupancyStateApplied(
        IPlayerOccupancyExitStatePacket state)
    {
        UpdateOverlays();
    }

    private void OnPairedSpotStateChanged(string id, IWorldObjectStatePacket packet)
    {
        // Every world object's state change arrives here. When no paired spot is resolved,
        // _pairedPeekObjectId is null, no id matches, and the blackout stays driven only by the
        // seeded value.
        if (id != _pairedPeekObjectId)
        {
            return;
        }

        // Only meaningful when the paired spot is itself a peek (every
        // authored keyhole spot is one); the shared exit packet is the
        // field we read here.
        if (packet is not IPlayerOccupancyExitStatePacket pairedState)
        {
            return;
        }

        // Any nonzero OccupantPeerId on the paired spot counts as occupied. Its identity doesn't
        // matter for the blackout.
        var newPairedOccupied = pairedState.OccupantPeerId != 0;
        // Repeated packets with the same occupancy are ignored, so overlays only change on a real
        // transition.
        if (_pairedOccupied == newPairedOccupied)
        {
            return;
        }

        _pairedOccupied = newPairedOccupied;
        UpdateOverlays();
    }

    private void UpdateOverlays()
    {
        var localOccupant = IsLocalOccupant();

        if (_vignetteOverlay is not null
            && GodotObject.IsInstanceValid(_vignetteOverlay))
        {
            _vignetteOverlay.Visible = localOccupant;
        }

        if (_blackoutOverlay is not null
            && GodotObject.IsInstanceValid(_blackoutOverlay))
        {
            // The blackout needs both conditions: this client's pawn is in this spot and the
            // paired spot is occupied. Either one alone leaves it hidden.
            _blackoutOverlay.Visible = localOccupant && _pairedOccupied;
        }
    }

    private bool IsLocalOccupant()
    {
        if (OccupantPeerId == 0)
        {
            return false;
        }

        // The occupant is local only if its pawn exists on this client and is locally
        // authoritative. An id with no spawned pawn reads as not local.
        var pawn = FindPawn(OccupantPeerId);
        return pawn is not null && pawn.IsLocalAuthority;
    }

    /// <summary>
    /// The client world's state packet can be newer than the OccupantPeerId already applied to this
    /// node, so it is read first. Both paths report success.
    /// </summary>
    private bool TryGetOccupantPeerId(out int peerId)
    {
        if (ClientWorldRuntime is not null
            && ClientWorldRuntime.TryGetClientState(EffectiveObjectId, out var packet)
            && packet is IPlayerOccupancyExitStatePacket state)
        {
            peerId = state.OccupantPeerId;
            return true;
        }

        peerId = OccupantPeerId;
        return true;
    }

    private bool IsDoorOpen()
    {
        // A missing or freed door counts as closed, so the enter prompt stays available.
        return _door is not null
            && GodotObject.IsInstanceValid(_door)
            && _door.IsOpen;
    }

    /// <summary>
    /// Resolved once when the server object is built. A missing or non-DoorObject path yields an
    /// empty id, which leaves the server peek with no door to cancel on.
    /// </summary>
    private string ResolveDoorObjectId()
    {
        var door = string.IsNullOrWhiteSpace(DoorPath)
            ? null
            : GetNodeOrNull<DoorObject>(DoorPath);
        return door?.EffectiveObjectId ?? string.Empty;
    }

    private string? ResolvePairedPeekObjectId()
    {
        if (string.IsNullOrWhiteSpace(PairedPeekPath))
        {
            return null;
        }

        var paired = GetNodeOrNull<KeyholePeekObject>(PairedPeekPath);
        // Null when the path resolves to nothing or to a node that isn't a KeyholePeekObject.
        return paired?.EffectiveObjectId;
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>(base._GetConfigurationWarnings());

        // An empty DoorPath and a wrong node type get separate warnings, because both leave the
        // server peek without a door id.
        if (string.IsNullOrWhiteSpace(DoorPath))
        {
            warnings.Add(
                $"{nameof(DoorPath)} is empty; the peek will not cancel on door-open.");
        }
        else if (GetNodeOrNull<DoorObject>(DoorPath) is null)
        {
            warnings.Add(
                $"{nameof(DoorPath)} '{DoorPath}' does not point to a DoorObject.");
        }

        if (string.IsNullOrWhiteSpace(KeyholeCameraPath))
        {
            warnings.Add($"{nameof(KeyholeCameraPath)} is empty.");
        }
        else if (GetNodeOrNull<Camera3D>(KeyholeCameraPath) is null)
        {
            warnings.Add(
                $"{nameof(KeyholeCameraPath)} '{KeyholeCameraPath}' does not point to a Camera3D.");
        }

        if (!string.IsNullOrWhiteSpace(PairedPeekPath)
            && GetNodeOrNull<KeyholePeekObject>(PairedPeekPath) is null)
        {
            warnings.Add(
                $"{nameof(PairedPeekPath)} '{PairedPeekPath}' does not point to a KeyholePeekObject.");
        }

        if (!string.IsNullOrWhiteSpace(VignetteOverlayPath)
            && GetNodeOrNull<CanvasLayer>(VignetteOverlayPath) is null)
        {
            warnings.Add(
                $"{nameof(VignetteOverlayPath)} '{VignetteOverlayPath}' does not point to a CanvasLayer.");
        }

        // With a paired spot but no blackout path, the both-sides blackout has nothing to show. In
        // that case the CanvasLayer type check below is skipped.
        if (!string.IsNullOrWhiteSpace(PairedPeekPath)
            && string.IsNullOrWhiteSpace(BlackoutOverlayPath))
        {
            warnings.Add(
                $"{nameof(PairedPeekPath)} is set but {nameof(BlackoutOverlayPath)} is empty; the 'both peeking' blackout will never display.");
        }
        else if (!string.IsNullOrWhiteSpace(BlackoutOverlayPath)
            && GetNodeOrNull<CanvasLayer>(BlackoutOverlayPath) is null)
        {
            warnings.Add(
                $"{nameof(BlackoutOverlayPath)} '{BlackoutOverlayPath}' does not point to a CanvasLayer.");
        }

        return warnings.ToArray();
    }
}
