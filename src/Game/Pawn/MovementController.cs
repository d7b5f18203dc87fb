/*
 * Moves a player pawn each physics frame and animates its crouch pose. Initialize must run first:
 * it takes a private copy of the pawn's collision box, reads the standing pose and builds a
 * headroom probe. ProcessPhysics turns input into velocity, moves the pawn and records the speed
 * it actually reached. ProcessVisuals eases CrouchProgress toward the crouch flag, then resizes
 * the box and moves the camera to match. Remote pawns get their crouch flag from
 * SetCrouchedFromNetwork instead of from input.
 */
using Godot;
using ButlersMansion.Match;

namespace ButlersMansion.Game.Pawn;

public partial class MovementController : Node {
    private PlayerPawn _pawn;
    private CollisionShape3D _collision;
    private BoxShape3D _box;
    /// <summary>
    /// Box used only to test for headroom above a crouched pawn before it may stand.
    /// </summary>
    private BoxShape3D _standingProbeShape;
    private IMatchClientRuntime _clientRuntime;

    /// <summary>
    /// These widths and the camera's X and Z are captured once, so crouching changes only height
    /// and camera Y.
    /// </summary>
    private float _baseWidthX;
    private float _baseWidthZ;
    private float _baseCameraX;
    private float _baseCameraZ;
    /// <summary>
    /// Height of the probe's center above the pawn origin.
    /// </summary>
    private float _probeOffsetY;

    [Export] public float WalkSpeed { get; set; } = 5.0f;
    [Export] public float RunSpeed { get; set; } = 7.2f;
    [Export] public float CrouchSpeed { get; set; } = 1.5f;
    [Export] public float Acceleration { get; set; } = 50.0f;
    [Export] public float Deceleration { get; set; } = 60.0f;
    [Export] public float Gravity { get; set; } = 20.0f;

    /// <summary>
    /// When true, Initialize overwrites StandingHeight, StandingCameraY and, if the target node
    /// exists, CrouchCameraY with values from the scene.
    /// </summary>
    [Export] public bool UseSceneAuthoredStandingPose { get; set; } = true;
    [Export] public NodePath CrouchCameraTargetPath { get; set; } = new NodePath("CrouchCameraTarget");

    [Export] public string MoveForwardAction { get; set; } = "player_move_forward";
    [Export] public string MoveBackAction { get; set; } = "player_move_back";
    [Export] public string MoveLeftAction { get; set; } = "player_move_left";
    [Export] public string MoveRightAction { get; set; } = "player_move_right";
    [Export] public string RunAction { get; set; } = "player_run";
    [Export] public string CrouchAction { get; set; } = "player_crouch";

    [Export] public float StandingHeight { get; set; } = 1.8f;
    [Export] public float CrouchHeight { get; set; } = 1.0f;
    [Export] public float StandingCameraY { get; set; } = 1.8f;
    [Export] public float CrouchCameraY { get; set; } = 1.0f;
    [Export] public float CrouchTransitionSpeed { get; set; } = 9.0f;

    public bool IsRunning { get; private set; }
    public bool IsCrouching { get; private set; }
    /// <summary>
    /// Runs from 0 when standing to 1 when fully crouched, and blends size, camera height and
    /// speed.
    /// </summary>
    public float CrouchProgress { get; private set; }
    public float HorizontalSpeed { get; private set; }
    public float LastFrameHorizontalDistance { get; private set; }
    public Vector2 AnimationBlendPosition { get; private set; }
    public bool IsMovingOnFloor { get; private set; }
    public bool IsMovementLocked { get; private set; }
    public PawnDimensions Dimensions => new PawnDimensions(
        StandingHeight,
        CrouchHeight,
        StandingCameraY,
        CrouchCameraY
    );

    /// <summary>
    /// Crouch wins over run.
    /// </summary>
    public Network.Protocol.Packets.PawnMovementMode CurrentMovementMode {
        get {
            if (IsCrouching) return Network.Protocol.Packets.PawnMovementMode.Crouch;
            return IsRunning ? Network.Protocol.Packets.PawnMovementMode.Run : Network.Protocol.Packets.PawnMovementMode.Walk;
        }
    }

    public void Initialize(PlayerPawn pawn, IMatchClientRuntime clientRuntime) {
        _pawn = pawn;
        _clientRuntime = clientRuntime;
        _collision = _pawn.GetNode<CollisionShape3D>("Collision");
        // The shape is duplicated so resizing it cannot alter a shape resource that other pawns
        // share.
        _box = (BoxShape3D)_collision.Shape.Duplicate();
        _collision.Shape = _box;

        if (UseSceneAuthoredStandingPose) {
            StandingHeight = _box.Size.Y;
            StandingCameraY = _pawn.Camera.Position.Y;
            if (!string.IsNullOrWhiteSpace(CrouchCameraTargetPath.ToString())) {
                Node3D crouchTarget = _pawn.GetNodeOrNull<Node3D>(CrouchCameraTargetPath);
                if (crouchTarget is not null) CrouchCameraY = crouchTarget.Position.Y;
            }
        }

        _baseWidthX = _box.Size.X;
        _baseWidthZ = _box.Size.Z;
        _baseCameraX = _pawn.Camera.Position.X;
        _baseCameraZ = _pawn.Camera.Position.Z;

        // The probe fills the gap between the crouched top and the standing top, less a 0.02
        // margin, with a floor of 0.05. With 1.8 and 1.0 it is 0.78 tall and centered at 1.39, so
        // it spans 1.0 to 1.78.
        float probeHeight = Mathf.Max(0.05f, StandingHeight - CrouchHeight - 0.02f);
        _standingProbeShape = new BoxShape3D {
            Size = new Vector3(_baseWidthX * 0.9f, probeHeight, _baseWidthZ * 0.9f)
        };
        _probeOffsetY = CrouchHeight + probeHeight * 0.5f;

        // Start in the standing shape.
        ApplyShapeForProgress(0f);
    }

    public void ProcessPhysics(double delta) {
        Vector3 beforeMove = _pawn.GlobalPosition;

        // A locked pawn is zeroed and skips input, gravity and MoveAndSlide entirely.
        if (IsMovementLocked) {
            _pawn.Velocity = Vector3.Zero;
            LastFrameHorizontalDistance = 0f;
            HorizontalSpeed = 0f;
            AnimationBlendPosition = Vector2.Zero;
            IsMovingOnFloor = false;
            return;
        }

        // While the console is open there is no move input and no running, and the crouch state is
        // held.
        bool consoleOpen = _clientRuntime.IsConsoleOverlayOpen;
        Vector2 moveInput = consoleOpen ? Vector2.Zero : ReadMoveInput();
        AnimationBlendPosition = moveInput;

        if (!consoleOpen) UpdateCrouchTarget();
        IsRunning = !consoleOpen && !IsCrouching && Input.IsActionPressed(RunAction);

        Vector3 forward = -_pawn.Transform.Basis.Z;
        Vector3 right = _pawn.Transform.Basis.X;
        // Speed blends toward CrouchSpeed as crouch progresses: running at progress 0.5 gives 7.2
        // to 1.5, which is 4.35.
        float speed = Mathf.Lerp(IsRunning ? RunSpeed : WalkSpeed, CrouchSpeed, CrouchProgress);
        Vector3 wishDir = (right * moveInput.X + forward * moveInput.Y) * speed;

        Vector3 velocity = _pawn.Velocity;
        // Releasing all keys brakes at Deceleration. At 60 frames per second, an Acceleration of
        // 50 changes speed by about 0.83 per frame.
        float accel = moveInput == Vector2.Zero ? Deceleration : Acceleration;
        float step = accel * (float)delta;
        Vector2 horizontal = new Vector2(velocity.X, velocity.Z).MoveToward(new Vector2(wishDir.X, wishDir.Z), step);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Y;

        // Gravity is added only in the air. On the floor, vertical velocity is left for
        // MoveAndSlide to handle.
        if (!_pawn.IsOnFloor()) velocity.Y -= Gravity * (float)delta;

        _pawn.Velocity = velocity;
        _pawn.MoveAndSlide();

        // Speed is measured from actual displacement, so a pawn pushing into a wall reports little
        // or no speed.
        Vector3 displacement = _pawn.GlobalPosition - beforeMove;
        LastFrameHorizontalDistance = new Vector2(displacement.X, displacement.Z).Length();
        // This guard keeps a zero delta from dividing by zero.
        HorizontalSpeed = LastFrameHorizontalDistance / Mathf.Max((float)delta, 0.0001f);
        IsMovingOnFloor = _pawn.IsOnFloor() && HorizontalSpeed > 0.05f;
    }

    public void ProcessVisuals(double delta) {
        // At a CrouchTransitionSpeed of 9, a full change takes about 0.11 seconds.
        float target = IsCrouching ? 1f : 0f;
        CrouchProgress = Mathf.MoveToward(
            CrouchProgress,
            target,
            (float)delta * CrouchTransitionSpeed
        );
        ApplyShapeForProgress(CrouchProgress);
    }

    public void SetCrouchedFromNetwork(bool crouched) {
        // The local pawn takes its crouch state from input, so network updates are ignored for it.
        if (_pawn.IsLocalAuthority) return;
        IsCrouching = crouched;
    }

    /// <summary>
    /// Snaps the pose at once, with no easing.
    /// </summary>
    public void ForceCrouched(bool crouched) {
        IsCrouching = crouched;
        CrouchProgress = crouched ? 1f : 0f;
        ApplyShapeForProgress(CrouchProgress);
    }

    public void SetMovementLocked(bool locked) {
        IsMovementLocked = locked;
        // Unlocking leaves the zeroed values in place until the next ProcessPhysics recomputes
        // them.
        if (!locked) return;

        _pawn.Velocity = Vector3.Zero;
        IsRunning = false;
        LastFrameHorizontalDistance = 0f;
        HorizontalSpeed = 0f;
        AnimationBlendPosition = Vector2.Zero;
        IsMovingOnFloor = false;
    }

    private void UpdateCrouchTarget() {
        bool wantsCrouch = Input.IsActionPressed(CrouchAction);
        // Crouching starts at once. Standing up waits until the probe finds headroom, so a pawn
        // under a low ceiling stays crouched.
        if (wantsCrouch) {
            IsCrouching = true;
            return;
        }

        if (IsCrouching && CanStandUp()) IsCrouching = false;
    }

    private bool CanStandUp() {
        var space = _pawn.GetWorld3D().DirectSpaceState;
        Transform3D probeTransform = new Transform3D(
            Basis.Identity,
            _pawn.GlobalPosition + new Vector3(0f, _probeOffsetY, 0f)
        );

        var query = new PhysicsShapeQueryParameters3D {
            Shape = _standingProbeShape,
            Transform = probeTransform,
            CollisionMask = _pawn.CollisionMask,
            Exclude = new Godot.Collections.Array<Rid> { _pawn.GetRid() },
        };

        // One result is enough, because any hit blocks standing.
        var hits = space.IntersectShape(query, 1);
        return hits.Count == 0;
    }

    private void ApplyShapeForProgress(float progress) {
        float height = Mathf.Lerp(StandingHeight, CrouchHeight, progress);
        _box.Size = new Vector3(_baseWidthX, height, _baseWidthZ);
        // The box is centered at half its height, so its bottom stays at the pawn origin as it
        // shrinks.
        _collision.Position = new Vector3(0f, height * 0.5f, 0f);

        float cameraY = Mathf.Lerp(StandingCameraY, CrouchCameraY, progress);
        // PlacementCameraOffset is added after the crouch blend.
        _pawn.Camera.Position = new Vector3(_baseCameraX, cameraY, _baseCameraZ) + _pawn.PlacementCameraOffset;
    }

    private Vector2 ReadMoveInput() {
        Vector2 input = Vector2.Zero;
        if (Input.IsActionPressed(MoveForwardAction)) input.Y += 1f;
        if (Input.IsActionPressed(MoveBackAction)) input.Y -= 1f;
        if (Input.IsActionPressed(MoveLeftAction)) input.X -= 1f;
        if (Input.IsActionPressed(MoveRightAction)) input.X += 1f;
        // Normalizing keeps diagonal input from being faster, and opposing keys cancel to zero.
        return input == Vector2.Zero ? Vector2.Zero : input.Normalized();
    }
}
