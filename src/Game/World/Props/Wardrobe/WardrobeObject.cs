/*
 * Scene-side wardrobe node with three jobs: it sets occupancy defaults, builds the matching
 * ServerWardrobe from its resolved poses, and offers the client an enter or exit prompt. The
 * client prompt is hidden when the lobby wardrobe cannot be used or when another player is inside.
 * The Camera3D resolved in _Ready is used during placement of the local player's pawn, pinning its
 * view before the base pose is applied. Editor warnings flag a blank camera path or one that does
 * not lead to a Camera3D.
 */
using System.Collections.Generic;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Props.Wardrobe;

/// <summary>
/// Wardrobe that hides the player inside a pinned camera view.
/// Configure entry/exit poses via the OccupancySpotObject inspector panel.
/// Assign WardrobeCameraPath pointing to the Camera3D component placed inside the wardrobe model.
/// </summary>
[Tool]
[GlobalClass]
public partial class WardrobeObject : OccupancySpotObject {
    /// <summary>
    /// Resolved only at runtime in _Ready. It stays null in the editor, when the path is blank, or
    /// when no Camera3D exists at the path, and in each of those cases placement skips the camera
    /// pin.
    /// </summary>
    private Camera3D? _wardrobeCamera;

    [ExportGroup("Wardrobe")]
    [Export]
    public NodePath WardrobeCameraPath { get; set; } = new NodePath("WardrobeCamera");

    [Export(PropertyHint.Range, "0,2,0.05")]
    public float CameraEnterDurationSec { get; set; } = 0.5f;

    [Export(PropertyHint.Range, "0,2,0.05")]
    public float CameraExitDurationSec { get; set; } = 0.25f;

    /// <summary>
    /// These defaults give a standing occupancy with yaw and pitch both locked and a zero yaw look
    /// limit.
    /// </summary>
    public WardrobeObject() {
        EnterVerb = "Open wardrobe";
        ExitVerb = "Step away";
        OccupiedAnimationName = "Idle";
        OccupiedPoseIsCrouched = false;
        LockYaw = true;
        LockPitch = true;
        OccupiedYawLookLimitDegrees = 0f;
        LooseInteractionRadius = 1.2f;
        DisplayName = "Wardrobe";
    }

    public override IServerWorldObject CreateServerObject() {
        return new ServerWardrobe(
            EffectiveObjectId,
            GlobalPosition,
            ResolvePose(OccupiedAnchorPath, OccupiedPoseIsCrouched),
            ResolveExitPoses(),
            EnterVerb,
            ExitVerb,
            LooseInteractionRadius);
    }

    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx) {
        IClientInteractionRuntime? interactionRuntime = ClientInteractionRuntimeLookup.Find(this);
        // A missing client runtime and a false CanUseLobbyWardrobe both result in no prompt.
        if (interactionRuntime is null || !interactionRuntime.CanUseLobbyWardrobe(ctx.IsAlive)) {
            return null;
        }

        // 0 means empty. A peer sees a prompt only when the wardrobe is empty or when they are the
        // occupant.
        int occupantPeerId = TryGetOccupantPeerId(out int occupant) ? occupant : 0;
        if (occupantPeerId != 0 && occupantPeerId != ctx.PeerId) {
            return null;
        }

        // The occupant is offered ExitVerb, and anyone else is offered EnterVerb.
        return InteractionDescriptor.Tap(
            occupantPeerId == ctx.PeerId ? ExitVerb : EnterVerb,
            DisplayName);
    }

    public override void _Ready() {
        base._Ready();
        if (Engine.IsEditorHint()) {
            return;
        }

        _wardrobeCamera = string.IsNullOrWhiteSpace(WardrobeCameraPath.ToString())
            ? null
            : GetNodeOrNull<Camera3D>(WardrobeCameraPath);
    }

    /// <summary>
    /// Intercepts pawn attach to pin the body to the wardrobe camera view
    /// before applying the standard occupancy pose.
    /// </summary>
    public override void ApplyPlacementToPawn(PlayerPawn pawn) {
        // Only the local-authority pawn is pinned, and only while the camera instance is still
        // valid. Other pawns receive just the base placement.
        if (pawn.IsLocalAuthority && _wardrobeCamera is not null && GodotObject.IsInstanceValid(_wardrobeCamera)) {
            pawn.PinToExternalCamera(_wardrobeCamera, CameraEnterDurationSec, CameraExitDurationSec);
        }

        base.ApplyPlacementToPawn(pawn);
    }

    public override string[] _GetConfigurationWarnings() {
        List<string> warnings = new(base._GetConfigurationWarnings());
        // The blank-path case is checked first, so GetNodeOrNull is only tried with a non-blank
        // path.
        if (string.IsNullOrWhiteSpace(WardrobeCameraPath.ToString())) {
            warnings.Add("WardrobeCameraPath is empty.");
        } else if (GetNodeOrNull<Camera3D>(WardrobeCameraPath) is null) {
            warnings.Add("WardrobeCameraPath does not point to a Camera3D.");
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Prefers replicated client state when the runtime holds an occupancy-exit packet for this
    /// object id. Otherwise it falls back to the OccupantPeerId property, and it returns true
    /// either way.
    /// </summary>
    private bool TryGetOccupantPeerId(out int peerId) {
        if (ClientWorldRuntime is not null && ClientWorldRuntime.TryGetClientState(EffectiveObjectId, out IWorldObjectStatePacket? state)
            && state is IPlayerOccupancyExitStatePacket occupancyState) {
            peerId = occupancyState.OccupantPeerId;
            return true;
        }

        peerId = OccupantPeerId;
        return true;
    }
}
