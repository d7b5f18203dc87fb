/*
 * Wires a player's body together: once configured with a match, it finds its camera and child
 * controllers, hands each one the match services it needs, routes input and per-frame updates to
 * them, and holds the placement lock state used while the player occupies a world object.
 * Configure must run before the node enters the tree, because _Ready reads the match to initialize
 * the controllers and then applies any occupancy the owner already has. Input and physics movement
 * run only on the local authority, while remote transform smoothing, animation, voice and camera
 * blends run on every instance each frame. A placement lock pins position and orientation, can
 * ease a camera offset, and can hand the view to an external camera that blends in and back out.
 */
using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Game.Items;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;

namespace ButlersMansion.Game.Pawn;

public partial class PlayerPawn : CharacterBody3D
{
    /// <summary>
    /// Group that _Ready adds each pawn to.
    /// </summary>
    public const string GroupName = "player_pawns";

    [Export]
    public NodePath AnimationPlayerPath { get; set; } = new NodePath();

    /// <summary>
    /// _Ready dereferences this without a null check, so the scene must assign it; SetBodyVisible
    /// does tolerate null.
    /// </summary>
    [Export]
    private MeshInstance3D? _mannequin;

    /// <summary>
    /// Mesh slots the wardrobe dresses, one per garment slot; an empty or unresolved path leaves
    /// that slot undressable.
    /// </summary>
    [Export] public NodePath ShirtSlotPath { get; set; } = new NodePath();
    [Export] public NodePath PantsSlotPath { get; set; } = new NodePath();

    /// <summary>
    /// Maps "shirt" and "pants" to resolved mesh nodes; it is filled only in _Ready, and slots
    /// whose path is blank or unresolved are left out.
    /// </summary>
    private readonly Dictionary<string, MeshInstance3D> _garmentSlots = new();

    /// <summary>
    /// Null whenever the pawn's own camera holds the view.
    /// </summary>
    private Camera3D? _externalCamera;
    /// <summary>
    /// Pose the external camera had when pinned; it is restored when the pin ends, on a re-pin, and
    /// on leaving the tree.
    /// </summary>
    private Transform3D _externalCameraRest;
    /// <summary>
    /// Blend start: the pawn camera's pose on entry, or the external camera's pose at the moment of
    /// release on exit.
    /// </summary>
    private Transform3D _externalCameraBlendFrom;
    private float _externalCameraExitDuration;
    private float _externalCameraElapsed;
    /// <summary>
    /// Zero means no blend is running, so UpdateExternalCameraBlend does nothing.
    /// </summary>
    private float _externalCameraDuration;
    /// <summary>
    /// True from a timed release until FinishExternalCamera; a second release is ignored while it
    /// is set.
    /// </summary>
    private bool _externalCameraLeaving;

    private Match.Match? _match;

    /// <summary>
    /// Stays -1 until Configure; _Ready compares it with OwnerPeerId.
    /// </summary>
    private int _localPeerId = -1;

    private IMatchClientRuntime? _clientRuntime;

    /// <summary>
    /// Lerp state for PlacementCameraOffset; a duration of zero means no lerp is pending.
    /// </summary>
    private Vector3 _placementCameraOffsetStart = Vector3.Zero;

    private Vector3 _placementCameraOffsetTarget = Vector3.Zero;

    private float _placementCameraOffsetElapsed;

    private float _placementCameraOffsetDuration;

    /// <summary>
    /// Must be set before _Ready, since IsLocalAuthority is derived from it only once there.
    /// </summary>
    public int OwnerPeerId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public bool IsLocalAuthority { get; private set; }

    public Camera3D Camera { get; private set; } = null!;

    public AudioListener3D AudioListener { get; private set; } = null!;

    public Node3D HeldItemAnchor { get; private set; } = null!;

    public MovementController Movement { get; private set; } = null!;

    public LookController Look { get; private set; } = null!;

    public InteractionController Interactor { get; private set; } = null!;

    public PlayerInventoryController Inventory { get; private set; } = null!;

    public MurderController Murder { get; private set; } = null!;

    public NetworkTransformController NetworkTransform { get; private set; } = null!;

    public FootstepEmitter Footsteps { get; private set; } = null!;

    public VoiceChatController Voice { get; private set; } = null!;

    public PawnAnimationController Animation { get; private set; } = null!;

    /// <summary>
    /// Set by ApplyPlacementLock and reset by ClearPlacementLock; PlacementObjectId is empty
    /// whenever no lock is held.
    /// </summary>
    public bool IsPlacementLocked { get; private set; }
    public bool IsPlacementYawLocked { get; private set; }
    public bool IsPlacementPitchLocked { get; private set; }
    public float PlacementYawLookLimitRadians { get; private set; }
    public string PlacementObjectId { get; private set; } = string.Empty;
    /// <summary>
    /// Eased toward its target each frame by UpdatePlacementCameraOffset.
    /// </summary>
    public Vector3 PlacementCameraOffset { get; private set; } = Vector3.Zero;
    public bool IsPlacementViewObscured { get; private set; }

    public void Configure(Match.Match match, int localPeerId)
    {
        _match = match;
        _localPeerId = localPeerId;
    }

    public override void _Ready()
    {
        // Stops initialization early if Configure was skipped, because every controller below
        // needs the match.
        Match.Match match = _match ?? throw new InvalidOperationException(
            "PlayerPawn.Configure must be called before the pawn enters the tree.");

        AddToGroup(GroupName);
        Camera = GetNode<Camera3D>("Camera3D");
        AudioListener = GetNode<AudioListener3D>("Camera3D/AudioListener3D");
        HeldItemAnchor = GetNode<Node3D>("Camera3D/HeldItemAnchor");
        Movement = GetNode<MovementController>("Movement");
        Look = GetNode<LookController>("Look");
        Interactor = GetNode<InteractionController>("Interactor");
        Inventory = GetNode<PlayerInventoryController>("Inventory");
        Murder = GetNode<MurderController>("Murder");
        NetworkTransform = GetNode<NetworkTransformController>("NetworkTransform");
        Footsteps = GetNode<FootstepEmitter>("Footsteps");
        Voice = GetNode<VoiceChatController>("Voice");
        Animation = GetNode<PawnAnimationController>("Animation");

        // Computed once; later changes to OwnerPeerId or the local peer do not update it.
        IsLocalAuthority = OwnerPeerId == _localPeerId;
        _clientRuntime = match.Services.ClientRuntime;
        // Hides the body of the local player and shows remote players' bodies; ClearPlacementLock
        // restores this same default.
        _mannequin!.Visible = !IsLocalAuthority;
        RegisterGarmentSlot("shirt", ShirtSlotPath);
        RegisterGarmentSlot("pants", PantsSlotPath);

        // Controllers are initialized only after all node lookups, since they receive this pawn
        // and may read its properties.
        Movement.Initialize(this, _clientRuntime);
        Look.Initialize(this, _clientRuntime);
        Interactor.Initialize(this, match.WorldObjects, match.Players, match.Services.Transport);
        Inventory.Initialize(this, match.Inventory, match.Services.Transport);
        Murder.Initialize(this, match, match.Services.Transport);
        NetworkTransform.Initialize(this, match.Transforms, match.Services.NetworkTick, match.Services.Transport);
        Footsteps.Initialize(this, match.Footsteps);
        Voice.Initialize(this, match.Voice, match.Players, match.Services.Transport, _clientRuntime);
        Animation.Initialize(this);
        // Runs last because a spot applying its placement calls back into ApplyPlacementLock,
        // which uses Camera, Movement and Animation.
        ApplyCurrentOccupancy();
    }

    public override void _ExitTree()
    {
        // A camera still blending is left at its authored pose.
        if (_externalCamera is not null && GodotObject.IsInstanceValid(_externalCamera))
        {
            _externalCamera.GlobalTransform = _externalCameraRest;
        }

        Look.Shutdown();
        Inventory.Shutdown();
        NetworkTransform.Shutdown();
        Footsteps.Shutdown();
        Voice.Shutdown();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // _clientRuntime is assigned in _Ready, so this dereference assumes the pawn is ready.
        if (!IsLocalAuthority || _clientRuntime!.IsConsoleOverlayOpen ||
            _match?.SceneDirector.IsInputBlocked == true)
        {
            return;
        }

        // An open interaction menu takes the whole event, so looking, inventory and murder input
        // do not also react to it.
        if (CanInteract() && Interactor.IsMenuOpen)
        {
            Interactor.HandleInput(@event);
            return;
        }

        // Looking works even when the pawn cannot interact, for example while dead or outside the
        // allowed phases.
        Look.HandleInput(@event);
        if (CanInteract())
        {
            Interactor.HandleInput(@event);
            // While locked to an object, only the interactor still receives input; inventory and
            // murder input are withheld.
            if (!IsPlacementLocked)
            {
                Inventory.HandleInput(@event);
                Murder.HandleInput(@event);
            }
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Unlike input handling, the console overlay does not stop movement physics.
        if (!IsLocalAuthority || _match?.SceneDirector.IsInputBlocked == true)
        {
            return;
        }

        Movement.ProcessPhysics(delta);
    }

    public override void _Process(double delta)
    {
        // Runs on every pawn; the local pawn feeds its locomotion to the animator before
        // ProcessAnimation, and the external camera blend runs last so a leaving blend targets
        // this frame's camera pose.
        NetworkTransform.ProcessRemote(delta);
        UpdatePlacementCameraOffset(delta);
        Movement.ProcessVisuals(delta);
        if (IsLocalAuthority)
        {
            Animation.SetLocomotion(Movement.AnimationBlendPosition, Movement.CurrentMovementMode,
                Movement.IsMovingOnFloor, Movement.HorizontalSpeed);
        }

        Animation.ProcessAnimation(delta);
        Voice.ProcessVoice(delta);
        UpdateExternalCameraBlend(delta);
    }

    public bool CanInteract()
    {
        // && binds tighter than ||, so this reads as the Action phase, or the Prepare phase while
        // the Lobby scene is loaded (wardrobe, map slots). An owner missing from the player list
        // counts as alive.
        return _match != null && (_match.PhaseMachine.Current.Id == MatchPhase.Action ||
            _match.PhaseMachine.Current.Id == MatchPhase.Prepare &&
            _match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby) &&
            (_match.Players.Find(OwnerPeerId)?.IsAlive ?? true);
    }

    public void ApplyPlacementLock(
        string objectId,
        PlayerWorldPose pose,
        bool lockYaw,
        bool lockPitch,
        float yawLookLimitRadians,
        string animationName)
    {
        // True on the first lock or when switching to a different object; a repeat for the same
        // object only refreshes the lock.
        bool started = PlacementObjectId != objectId;
        PlacementObjectId = objectId;
        IsPlacementLocked = true;
        IsPlacementYawLocked = lockYaw;
        IsPlacementPitchLocked = lockPitch;
        // Negative limits become zero, which means no free yaw look.
        PlacementYawLookLimitRadians = Mathf.Max(0.0f, yawLookLimitRadians);
        // Position is snapped on every call, but orientation changes only when starting or when
        // that axis is locked.
        GlobalPosition = pose.Position;
        if (started || lockYaw)
        {
            Rotation = new Vector3(0.0f, pose.Yaw, 0.0f);
        }

        if (started || lockPitch)
        {
            // On start, camera yaw resets to 0. On a repeat with a positive limit, current yaw is
            // kept; with a limit of 0 it snaps back. For example, a yaw of 0.3 stays 0.3 under a
            // limit of 0.5 and becomes 0 under a limit of 0.
            Camera.Rotation = new Vector3(pose.Pitch,
                started || PlacementYawLookLimitRadians <= 0.0f ? 0.0f : Camera.Rotation.Y, 0.0f);
        }

        Movement.ForceCrouched(pose.IsCrouching);
        Movement.SetMovementLocked(true);
        Animation.SetOccupied(animationName);
    }

    public void SetPlacementCameraOffset(Vector3 localOffset, float lerpDurationSec)
    {
        // A non-zero offset needs a held lock, but zero is always accepted, which lets
        // ClearPlacementLock reset the offset after it has already unlocked.
        if (!IsPlacementLocked && localOffset != Vector3.Zero)
        {
            return;
        }

        // Starting from the current value lets a retarget during a running lerp continue from
        // where the offset is now.
        _placementCameraOffsetStart = PlacementCameraOffset;
        _placementCameraOffsetTarget = localOffset;
        _placementCameraOffsetElapsed = 0.0f;
        _placementCameraOffsetDuration = Mathf.Max(0.0f, lerpDurationSec);
        // A zero duration applies the target at once and leaves UpdatePlacementCameraOffset idle.
        if (_placementCameraOffsetDuration <= 0.0f)
        {
            PlacementCameraOffset = _placementCameraOffsetTarget;
        }
    }

    public void SetPlacementYawLookLimit(float yawLookLimitRadians)
    {
        if (!IsPlacementLocked)
        {
            return;
        }

        PlacementYawLookLimitRadians = Mathf.Max(0.0f, yawLookLimitRadians);
        // Pulls the current yaw inside the new limit; for example, a yaw of 0.7 under a limit of
        // 0.4 becomes 0.4. A limit of 0 leaves the rotation untouched here.
        if (IsPlacementYawLocked && PlacementYawLookLimitRadians > 0.0f)
        {
            Camera.Rotation = new Vector3(Camera.Rotation.X,
                Mathf.Clamp(Camera.Rotation.Y, -PlacementYawLookLimitRadians, PlacementYawLookLimitRadians), 0.0f);
        }
    }

    /// <summary>
    /// Hands the view to an external camera (a keyhole, the wardrobe mirror) until the placement
    /// lock clears. The external camera flies from this pawn's view to its own pose over
    /// <paramref name="enterDurationSec"/>, and back over <paramref name="exitDurationSec"/> when
    /// released; zero or less switches at once. The pawn's own camera is never moved, so the view
    /// ray sent to the server stays the body's.
    /// </summary>
    public void PinToExternalCamera(Camera3D camera, float enterDurationSec, float exitDurationSec)
    {
        // Pinning again first puts the previous camera back at its pose.
        if (_externalCamera is not null && GodotObject.IsInstanceValid(_externalCamera))
        {
            _externalCamera.GlobalTransform = _externalCameraRest;
        }

        _externalCamera = camera;
        // The rest pose is captured before the camera is moved for the blend.
        _externalCameraRest = camera.GlobalTransform;
        _externalCameraBlendFrom = Camera.GlobalTransform;
        _externalCameraExitDuration = Mathf.Max(0.0f, exitDurationSec);
        _externalCameraLeaving = false;
        _externalCameraElapsed = 0.0f;
        _externalCameraDuration = Mathf.Max(0.0f, enterDurationSec);
        // Making it current takes the view from the pawn's own camera.
        camera.Current = true;
        if (_externalCameraDuration > 0.0f)
        {
            // With an entry blend, the camera starts exactly at the pawn's view, so the switch
            // shows no jump.
            camera.GlobalTransform = _externalCameraBlendFrom;
        }
    }

    /// <summary>
    /// Puts a garment on one slot as the corpse does: an unknown slot is ignored, and an unchanged
    /// mesh or skin is not reassigned.
    /// </summary>
    public void SetSlotGarment(string slot, Mesh? mesh, Skin? skin)
    {
        // Unknown slots and freed nodes are ignored without error.
        if (!_garmentSlots.TryGetValue(slot, out var node) || !GodotObject.IsInstanceValid(node))
            return;
        if (!ReferenceEquals(node.Mesh, mesh))
            node.Mesh = mesh;
        if (!ReferenceEquals(node.Skin, skin))
            node.Skin = skin;
    }

    public void SetBodyVisible(bool visible)
    {
        if (_mannequin != null)
        {
            _mannequin.Visible = visible;
        }
    }

    public void SetPlacementViewObscured(bool obscured)
    {
        IsPlacementViewObscured = obscured;
    }

    public void ClearPlacementLock(string objectId, PlayerWorldPose? exitPose)
    {
        // A clear for any other object is ignored, so a late release from an earlier object cannot
        // unlock the current one.
        if (PlacementObjectId != objectId)
        {
            return;
        }

        PlacementObjectId = string.Empty;
        IsPlacementLocked = false;
        IsPlacementYawLocked = false;
        IsPlacementPitchLocked = false;
        PlacementYawLookLimitRadians = 0.0f;
        // An exit pose resets position and full orientation; without one, position and pitch are
        // kept and only the camera's free-look yaw is zeroed.
        if (exitPose.HasValue)
        {
            PlayerWorldPose pose = exitPose.Value;
            GlobalPosition = pose.Position;
            Rotation = new Vector3(0.0f, pose.Yaw, 0.0f);
            Camera.Rotation = new Vector3(pose.Pitch, 0.0f, 0.0f);
            Movement.ForceCrouched(pose.IsCrouching);
        }
        else
        {
            Camera.Rotation = new Vector3(Camera.Rotation.X, 0.0f, 0.0f);
        }

        Movement.SetMovementLocked(false);
        // Release happens after the exit pose is applied, so an instant finish hands back a camera
        // that is already at its new pose.
        ReleaseExternalCamera();
        Animation.ClearOccupied();
        // Cleared instantly; this works while unlocked only because a zero offset bypasses the
        // lock check.
        SetPlacementCameraOffset(Vector3.Zero, 0.0f);
        SetPlacementViewObscured(false);
        SetBodyVisible(!IsLocalAuthority);
    }

    private void UpdatePlacementCameraOffset(double delta)
    {
        if (_placementCameraOffsetDuration <= 0.0f)
        {
            return;
        }

        // Elapsed time is capped at the duration. Example: with a duration of 0.5, elapsed 0.2 and
        // delta 0.1, progress is 0.3 / 0.5 = 0.6.
        _placementCameraOffsetElapsed = Mathf.Min(_placementCameraOffsetElapsed + (float)delta,
            _placementCameraOffsetDuration);
        float progress = _placementCameraOffsetElapsed / _placementCameraOffsetDuration;
        PlacementCameraOffset = _placementCameraOffsetStart.Lerp(_placementCameraOffsetTarget, progress);
        if (_placementCameraOffsetElapsed >= _placementCameraOffsetDuration)
        {
            // Progress reached 1, so the offset now equals its target and the lerp stops.
            _placementCameraOffsetDuration = 0.0f;
        }
    }

    private void RegisterGarmentSlot(string slot, NodePath path)
    {
        // Blank paths are skipped without lookup; an unresolved path is left unregistered, so
        // SetSlotGarment ignores that slot.
        if (string.IsNullOrWhiteSpace(path.ToString()))
            return;
        var node = GetNodeOrNull<MeshInstance3D>(path);
        if (node is not null)
            _garmentSlots[slot] = node;
    }

    /// <summary>
    /// Starts the flight back from the external camera to this pawn's view; with no exit time the
    /// pawn's camera takes over at once.
    /// </summary>
    private void ReleaseExternalCamera()
    {
        // Ignoring a second release keeps a running exit blend from restarting.
        if (_externalCamera is null || _externalCameraLeaving)
        {
            return;
        }

        // A freed camera or a zero exit time skips the blend and hands the view back immediately.
        if (!GodotObject.IsInstanceValid(_externalCamera) || _externalCameraExitDuration <= 0.0f)
        {
            FinishExternalCamera();
            return;
        }

        _externalCameraLeaving = true;
        // The exit starts from wherever the camera is, including partway through an unfinished
        // entry blend.
        _externalCameraBlendFrom = _externalCamera.GlobalTransform;
        _externalCameraElapsed = 0.0f;
        _externalCameraDuration = _externalCameraExitDuration;
    }

    private void UpdateExternalCameraBlend(double delta)
    {
        // A pinned camera that has finished entering sits at its rest pose and needs no per-frame
        // work.
        if (_externalCamera is null || _externalCameraDuration <= 0.0f)
        {
            return;
        }

        // A camera freed with its level ends the pin.
        if (!GodotObject.IsInstanceValid(_externalCamera))
        {
            FinishExternalCamera();
            return;
        }

        // Example: with a duration of 1.0, elapsed 0.9 and delta 0.25, elapsed is capped at 1.0,
        // so progress is 1 and the blend ends this frame.
        _externalCameraElapsed = Mathf.Min(_externalCameraElapsed + (float)delta, _externalCameraDuration);
        float progress = _externalCameraElapsed / _externalCameraDuration;
        // Entering flies toward the camera's own pose; leaving flies toward where this pawn looks
        // now, so a pawn moved by the exit pose is met where it stands.
        Transform3D target = _externalCameraLeaving ? Camera.GlobalTransform : _externalCameraRest;
        _externalCamera.GlobalTransform = _externalCameraBlendFrom.InterpolateWith(target, progress);
        if (_externalCameraElapsed < _externalCameraDuration)
        {
            return;
        }

        // A finished entry leaves the camera pinned at its rest pose until ReleaseExternalCamera;
        // a finished exit ends the pin.
        _externalCameraDuration = 0.0f;
        if (_externalCameraLeaving)
        {
            FinishExternalCamera();
        }
    }

    /// <summary>
    /// Restores the external camera's authored pose, clears the pin and makes the pawn's camera
    /// current again.
    /// </summary>
    private void FinishExternalCamera()
    {
        if (_externalCamera is not null && GodotObject.IsInstanceValid(_externalCamera))
        {
            _externalCamera.GlobalTransform = _externalCameraRest;
        }

        _externalCamera = null;
        _externalCameraLeaving = false;
        _externalCameraDuration = 0.0f;
        Camera.Current = true;
    }

    private void ApplyCurrentOccupancy()
    {
        // Lets a pawn that is created while its owner already occupies an object start in that
        // placement.
        if (_match == null || !_match.WorldObjects.TryGetClientOccupiedObjectId(OwnerPeerId, out string objectId))
        {
            return;
        }

        if (_match.WorldObjects.TryGetClientOccupancySpot(objectId, out IClientPlayerOccupancySpot? spot))
        {
            // A true result from TryGetClientOccupancySpot is taken to mean the spot is set.
            spot!.ApplyPlacementToPawn(this);
        }
    }
}
