/*
 * Turns mouse motion into view rotation for the locally controlled pawn. Initialize must run
 * first; for a local-authority pawn it makes the pawn's camera and audio listener current and
 * captures the mouse. HandleInput acts only while active and captured, and Shutdown releases the
 * mouse and listener.
 */
using ButlersMansion.Match;
using Godot;

namespace ButlersMansion.Game.Pawn;

public partial class LookController : Node
{
    private PlayerPawn _pawn;
    private IMatchClientRuntime _clientRuntime;
    private bool _active;

    [Export]
    public float MouseSensitivity { get; set; } = 0.002f;

    [Export]
    public float MaxPitch { get; set; } = 1.5607964f;

    public void Initialize(PlayerPawn pawn, IMatchClientRuntime clientRuntime)
    {
        _pawn = pawn;
        _clientRuntime = clientRuntime;
        // Non-local pawns stay inactive, so their controller ignores input and never takes over
        // camera or mouse.
        _active = pawn.IsLocalAuthority;

        if (!_active)
        {
            return;
        }

        _pawn.Camera.Current = true;
        _pawn.AudioListener.MakeCurrent();
        Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    public void Shutdown()
    {
        if (!_active)
        {
            return;
        }

        Input.MouseMode = Input.MouseModeEnum.Visible;
        _pawn.AudioListener.ClearCurrent();
        // Clearing the flag makes a repeated Shutdown a no-op.
        _active = false;
    }

    public void HandleInput(InputEvent @event)
    {
        if (!_active)
        {
            return;
        }

        if (@event is InputEventMouseMotion mouseMotion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            var effectiveMouseSensitivity = _clientRuntime.GetMouseSensitivity(MouseSensitivity);
            if (!_pawn.IsPlacementYawLocked)
            {
                // Unlocked yaw turns the whole pawn: Relative.X of 100 at sensitivity 0.002
                // rotates it by -0.2 radians.
                _pawn.RotateY(-mouseMotion.Relative.X * effectiveMouseSensitivity);
            }
            else if (_pawn.PlacementYawLookLimitRadians > 0f)
            {
                // Locked yaw instead turns only the camera, kept within plus or minus the limit; a
                // limit of zero allows no yaw.
                var nextYaw = Mathf.Clamp(
                    _pawn.Camera.Rotation.Y - mouseMotion.Relative.X * effectiveMouseSensitivity,
                    -_pawn.PlacementYawLookLimitRadians,
                    _pawn.PlacementYawLookLimitRadians);
                _pawn.Camera.Rotation = new Vector3(_pawn.Camera.Rotation.X, nextYaw, 0f);
            }

            if (!_pawn.IsPlacementPitchLocked)
            {
                var nextPitch = Mathf.Clamp(
                    _pawn.Camera.Rotation.X - mouseMotion.Relative.Y * effectiveMouseSensitivity,
                    -MaxPitch,
                    MaxPitch);
                // Reads Rotation.Y after any yaw update above, so both changes survive; roll is
                // forced to zero.
                _pawn.Camera.Rotation = new Vector3(nextPitch, _pawn.Camera.Rotation.Y, 0f);
            }
        }
    }
}
