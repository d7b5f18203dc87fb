/*
 * Keeps a player pawn's transform in sync over the network. For the locally controlled pawn,
 * Initialize subscribes to the tick service and to server corrections. Each tick then sends the
 * position, yaw, pitch, crouch, movement and camera view to the server with a rising sequence
 * number, and corrections snap the pawn back. For other pawns, ProcessRemote is called each frame
 * to apply interpolated state from a moment InterpolationDelayMs in the past. Initialize must run
 * before the other methods, and Shutdown removes only the subscriptions that were made.
 */
using ButlersMansion.Match.Replication;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Game.Pawn;

public partial class NetworkTransformController : Node
{
    private PlayerPawn? _pawn;
    private TransformReplication? _transforms;
    private NetworkTickService? _networkTick;
    private INetTransport? _transport;
    /// <summary>
    /// These flags record which subscriptions exist, so Shutdown unsubscribes only what Initialize
    /// added; remote pawns leave both false.
    /// </summary>
    private bool _subscribedToTick;
    private bool _subscribedToCorrections;
    /// <summary>
    /// Incremented before each send, so the first packet carries 1.
    /// </summary>
    private uint _sequence;

    /// <summary>
    /// Remote pawns render this many milliseconds behind now; at 5000 ms with the default they show
    /// state interpolated for 4900 ms.
    /// </summary>
    [Export] public ulong InterpolationDelayMs { get; set; } = 100;

    public void Initialize(
        PlayerPawn pawn,
        TransformReplication transforms,
        NetworkTickService networkTick,
        INetTransport transport)
    {
        _pawn = pawn;
        _transforms = transforms;
        _networkTick = networkTick;
        _transport = transport;

        // Remote pawns return before subscribing and are driven by ProcessRemote instead.
        if (!_pawn.IsLocalAuthority)
        {
            return;
        }

        _networkTick.Tick += OnTick;
        _subscribedToTick = true;
        _transforms.ClientCorrectionReceived += OnTransformCorrection;
        _subscribedToCorrections = true;
    }

    public void Shutdown()
    {
        if (_subscribedToTick)
        {
            _networkTick!.Tick -= OnTick;
            _subscribedToTick = false;
        }

        if (_subscribedToCorrections)
        {
            _transforms!.ClientCorrectionReceived -= OnTransformCorrection;
            _subscribedToCorrections = false;
        }
    }

    public void ProcessRemote(double delta)
    {
        // Local pawns are moved by their own input and corrections, not by interpolation.
        if (_pawn!.IsLocalAuthority)
        {
            return;
        }

        var renderTime = Time.GetTicksMsec() - InterpolationDelayMs;
        // If no interpolated state is available, the pawn keeps its previous transform.
        if (_transforms!.TryGetInterpolated(
                _pawn.OwnerPeerId,
                renderTime,
                out var position,
                out var yaw,
                out var pitch,
                out var isCrouching,
                out var movementMode,
                out var isMovingOnFloor,
                out var blend))
        {
            _pawn.GlobalPosition = position;
            // Yaw turns the whole body while pitch turns only the camera, matching how OnTick
            // reads them.
            _pawn.Rotation = new Vector3(0, yaw, 0);
            _pawn.Camera.Rotation = new Vector3(pitch, 0, 0);
            _pawn.Movement.SetCrouchedFromNetwork(isCrouching);
            // The last argument is 0 when the blend is exactly zero and 1 for any other blend.
            _pawn.Animation.SetLocomotion(
                blend,
                movementMode,
                isMovingOnFloor,
                blend == Vector2.Zero ? 0f : 1f);
        }
    }

    private void OnTick()
    {
        var position = _pawn!.GlobalPosition;
        var cameraPosition = _pawn.Camera.GlobalPosition;
        // Godot cameras look along negative Z, so the negated basis Z is the view direction.
        var cameraForward = -_pawn.Camera.GlobalTransform.Basis.Z.Normalized();
        _transport!.SendPacketToServer(new PlayerTransformPacket
        {
            X = position.X,
            Y = position.Y,
            Z = position.Z,
            Yaw = _pawn.Rotation.Y,
            Pitch = _pawn.Camera.Rotation.X,
            IsCrouching = _pawn.Movement.IsCrouching,
            MovementMode = _pawn.Movement.CurrentMovementMode,
            IsMovingOnFloor = _pawn.Movement.IsMovingOnFloor,
            LocomotionBlendX = _pawn.Movement.AnimationBlendPosition.X,
            LocomotionBlendY = _pawn.Movement.AnimationBlendPosition.Y,
            ViewOriginX = cameraPosition.X,
            ViewOriginY = cameraPosition.Y,
            ViewOriginZ = cameraPosition.Z,
            ViewForwardX = cameraForward.X,
            ViewForwardY = cameraForward.Y,
            ViewForwardZ = cameraForward.Z,
            Sequence = ++_sequence
        });
    }

    private void OnTransformCorrection(PlayerTransformCorrectionPacket packet)
    {
        // Corrections addressed to another peer are ignored.
        if (!_pawn!.IsLocalAuthority || packet.Transform.PeerId != _pawn.OwnerPeerId)
        {
            return;
        }

        _pawn.GlobalPosition = new Vector3(
            packet.Transform.X,
            packet.Transform.Y,
            packet.Transform.Z);
        _pawn.Rotation = new Vector3(0, packet.Transform.Yaw, 0);
        _pawn.Camera.Rotation = new Vector3(packet.Transform.Pitch, 0, 0);
        // Velocity is cleared so leftover momentum does not carry the pawn away from the corrected
        // spot.
        _pawn.Velocity = Vector3.Zero;
        _pawn.Movement.ForceCrouched(packet.Transform.IsCrouching);
        // The blend is rebuilt from its two packet fields, and the last argument is 0 only when
        // both are zero.
        _pawn.Animation.SetLocomotion(
            new Vector2(packet.Transform.LocomotionBlendX, packet.Transform.LocomotionBlendY),
            packet.Transform.MovementMode,
            packet.Transform.IsMovingOnFloor,
            packet.Transform.LocomotionBlendX == 0f && packet.Transform.LocomotionBlendY == 0f ? 0f : 1f);
    }
}
