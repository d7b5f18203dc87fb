/*
 * A free-flying spectator camera that only the owning peer controls. Configure must run before
 * _Ready, because IsLocalAuthority decides whether this node takes the active camera, the audio
 * listener and a captured mouse. Mouse motion turns the node left and right and tilts the child
 * camera up and down. Each frame, held movement actions move the node at MoveSpeed. Input is
 * ignored while the console overlay is open.
 */
using System.ComponentModel;
using Godot;
using ButlersMansion.Match;

namespace ButlersMansion.Game.Pawn
{
    // 不能简单清空脚本而使用 .tscn。 Godot 对继承场景有硬约束： 继承场景不能移除基础场景里的节点
    // 考虑专用服务器, 因此继续添加后缀 Pawn
    public partial class SpectatorPawn : Node3D
    {
        private Camera3D _camera = null!;
        private AudioListener3D _listener = null!;
        private IMatchClientRuntime _clientRuntime = null!;

        [Export] public float MoveSpeed { get; set; } = 7f;
        [Export] public float MouseSensitivity { get; set; } = 0.002f;
        [Export] public float MaxPitch { get; set; } = Mathf.Pi / 2 - 0.01f;

        public int OwnerPeerId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public bool IsLocalAuthority { get; private set; }

        public void Configure(int localPeerId, IMatchClientRuntime clientRuntime)
        {
            _clientRuntime = clientRuntime;
            // OwnerPeerId must already be set, since authority comes only from comparing it with
            // the local peer id.
            IsLocalAuthority = OwnerPeerId == localPeerId;
        }

        public override void _Ready()
        {
            _camera = GetNode<Camera3D>("Camera3D");
            _listener = GetNode<AudioListener3D>("Camera3D/AudioListener3D");

            if (!IsLocalAuthority)
                return;

            _camera.Current = true;
            _listener.MakeCurrent();
            Input.MouseMode = Input.MouseModeEnum.Captured;
        }

        public override void _ExitTree()
        {
            if (!IsLocalAuthority)
                return;

            // Releases the listener and shows the cursor again, undoing what _Ready took for the
            // owning peer.
            _listener.ClearCurrent();
            Input.MouseMode = Input.MouseModeEnum.Visible;
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            if (!IsLocalAuthority)
                return;

            if (_clientRuntime.IsConsoleOverlayOpen)
                return;

            if (@event is not InputEventMouseMotion mouseMotion)
                return;

            if (Input.MouseMode != Input.MouseModeEnum.Captured)
                return;

            // The exported value is passed to the runtime, which returns the sensitivity actually
            // used.
            float sensitivity = _clientRuntime.GetMouseSensitivity(MouseSensitivity);
            // Turning the whole node keeps its basis level, so the movement directions in _Process
            // stay horizontal.
            RotateY(-mouseMotion.Relative.X * sensitivity);

            // With the default MaxPitch just under π/2, the camera stops short of straight up or
            // down and cannot flip over.
            float newPitch = Mathf.Clamp(
                _camera.Rotation.X - mouseMotion.Relative.Y * sensitivity,
                -MaxPitch,
                MaxPitch);

            _camera.Rotation = new Vector3(newPitch, 0f, 0f);
        }

        public override void _Process(double delta)
        {
            if (!IsLocalAuthority)
                return;

            if (_clientRuntime.IsConsoleOverlayOpen)
                return;

            var direction = Vector3.Zero;

            if (Input.IsActionPressed("player_move_forward"))
                direction += -GlobalTransform.Basis.Z;
            if (Input.IsActionPressed("player_move_back"))
                direction += GlobalTransform.Basis.Z;
            if (Input.IsActionPressed("player_move_left"))
                direction += -GlobalTransform.Basis.X;
            if (Input.IsActionPressed("player_move_right"))
                direction += GlobalTransform.Basis.X;
            // Crouch and run move straight down and up along the world axis rather than the node's
            // basis.
            if (Input.IsActionPressed("player_crouch"))
                direction += Vector3.Down;
            if (Input.IsActionPressed("player_run"))
                direction += Vector3.Up;

            // Opposite keys cancel to zero, and this return skips normalizing a zero vector.
            if (direction == Vector3.Zero)
                return;

            // Normalizing keeps the speed equal on diagonals: forward plus right has length √2 but
            // still moves at 7 units per second by default.
            GlobalPosition += direction.Normalized() * MoveSpeed * (float)delta;
        }
    }
}
