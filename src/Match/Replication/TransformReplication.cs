using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Sessions;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Occupancy;
using MessagePack;
using MessagePack.Resolvers;

namespace ButlersMansion.Match.Replication;

public partial class TransformReplication : MatchSystem, ISnapshotContributor
{
    private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options;
    /// <summary>
    /// TimeMs is this machine's Time.GetTicksMsec at arrival, comparable only with local render
    /// times.
    /// </summary>
    private readonly record struct Sample(Vector3 Position, float Yaw, float Pitch, bool IsCrouching, PawnMovementMode MovementMode, bool IsMovingOnFloor, Vector2 LocomotionBlend, Vector3 ViewOrigin, Vector3 ViewForward, ulong TimeMs);
    public string SnapshotKey => "transforms";
    public int SnapshotOrder => 20;

    /// <summary>Last server-tick from a WorldTransformsPacket; older or equal ticks are ignored.</summary>
    private ulong _latestServerTick;

    private readonly Dictionary<int, TransformEntry>        _serverLatest = new();
    /// <summary>
    /// Client side: per peer, the two most recent samples used for interpolation.
    /// </summary>
    private readonly Dictionary<int, (Sample prev, Sample next)>    _clientSamples = new();
    private readonly Dictionary<int, PlayerTransformValidationState> _validation = new();

    // ── Snapshot contributor ──────────────────────────────────────
    public byte[] WriteSnapshot() =>
        MessagePackSerializer.Serialize(GetServerTransforms(), MsgPackOpts);

    /// <summary>
    /// Restoring feeds only the client-side sample buffer, snapping each peer. _serverLatest is
    /// left as it was.
    /// </summary>
    public void ReadSnapshot(byte[] data)
    {
        TransformEntry[]? entries = MessagePackSerializer.Deserialize<TransformEntry[]>(data, MsgPackOpts);
        ApplySnapshot(entries);
    }

    public event Action<TransformEntry>? ServerTransformUpdated;
    public event Action<PlayerTransformCorrectionPacket>? ClientCorrectionReceived;

    public override void _Ready()
    {
        Services.PacketRouter.OnServer<PlayerTransformPacket>(this, OnPlayerTransform);
        Services.PacketRouter.OnClient<WorldTransformsPacket>(this, OnWorldTransforms);
        Services.PacketRouter.OnClient<PlayerTransformCorrectionPacket>(this, OnTransformCorrection);
        Services.Transport.PeerDisconnected += OnPeerDisconnected;
        Services.NetworkTick.Tick           += OnTick;
    }

    public override void _ExitTree()
    {
        // Removes all three handlers registered above with this node as owner.
        Services.PacketRouter.UnsubscribeOwner(this);
        Services.Transport.PeerDisconnected -= OnPeerDisconnected;
        Services.NetworkTick.Tick           -= OnTick;
    }

    private void OnTick()
    {
        // Only the host broadcasts. Every known peer is sent every tick, whether or not it
        // changed.
        if (!Services.Transport.IsServer) return;
        // Broadcast latest server transforms so all clients stay in sync.
        var entries = new TransformEntry[_serverLatest.Count];
        int i = 0;
        foreach (var e in _serverLatest.Values) entries[i++] = e;
        Services.Transport.BroadcastPacket(new WorldTransformsPacket
        {
            ServerTick = Services.NetworkTick.CurrentTick,
            Entries    = entries,
        });
    }

    private void OnPlayerTransform(int peerId, PlayerTransformPacket p)
    {
        PlayerTransformValidationState state = ValidationStateFor(peerId);
        PlayerTransformValidationContext context = ValidationContextFor(peerId);

        // While the server holds an occupancy pose for the peer, the reported position is ignored.
        // Only packet metadata is checked, and the stored pose is always idle walking with zero
        // blend.
        if (Match.WorldObjects.TryGetServerOccupancyPose(peerId, out PlayerWorldPose pose))
        {
            PlayerTransformRejectionReason metadataResult = PlayerTransformValidator.ValidateMetadata(p.Sequence, state, context);
            if (metadataResult != PlayerTransformRejectionReason.None)
            {
                // Metadata rejections never trigger a correction packet.
                RejectTransform(peerId, p.Sequence, state, metadataResult, false);
                return;
            }

            var occupancyEntry = BuildEntry(peerId, pose, PawnMovementMode.Walk, false, Vector2.Zero);
            AcceptTransform(peerId, p.Sequence, occupancyEntry);
            return;
        }

        PlayerTransformValidationResult result = PlayerTransformValidator.Validate(peerId, p, state, context);
        // A missing entry counts as a rejection even when Accepted is set.
        if (!result.Accepted || result.Entry is null)
        {
            RejectTransform(peerId, p.Sequence, state, result.RejectionReason, result.ShouldCorrect);
            return;
        }

        AcceptTransform(peerId, p.Sequence, result.Entry);
    }

    /// <summary>
    /// Host-only: overrides server-side transform for a peer and broadcasts it immediately.
    /// </summary>
    public void ServerForceTransform(int peerId, PlayerWorldPose pose)
    {
        if (!Services.Transport.IsServer)
        {
            return;
        }

        var entry = BuildEntry(peerId, pose, PawnMovementMode.Walk, false, Vector2.Zero);
        _serverLatest[peerId] = entry;
        ValidationStateFor(peerId).MarkServerForced(Services.NetworkTick.CurrentTick, entry);
        ServerTransformUpdated?.Invoke(entry);

        Services.Transport.BroadcastPacket(new WorldTransformsPacket
        {
            ServerTick = Services.NetworkTick.CurrentTick + 1,
            Entries    = new[] { entry },
        });
    }

    private void OnPeerDisconnected(int peerId)
    {
        // Client samples for the peer are kept; only host-side state is dropped.
        _serverLatest.Remove(peerId);
        _validation.Remove(peerId);
    }

    private void OnWorldTransforms(WorldTransformsPacket wt)
    {
        // The first packet is always accepted while no tick is recorded yet. After that, only
        // strictly newer ticks pass, so a late or duplicated broadcast never overwrites newer
        // samples.
        if (wt.ServerTick <= _latestServerTick && _latestServerTick != 0) return;
        _latestServerTick = wt.ServerTick;

        ulong arrivalMs = Time.GetTicksMsec();
        foreach (var entry in wt.Entries)
            StoreClientSample(entry, arrivalMs, preservePrevious: true);
    }

    private void OnTransformCorrection(PlayerTransformCorrectionPacket packet)
    {
        // Snaps rather than interpolates, so the corrected transform shows at once.
        StoreClientSample(packet.Transform, Time.GetTicksMsec(), preservePrevious: false);
        ClientCorrectionReceived?.Invoke(packet);
    }

    public bool TryGetServerLatest(int peerId, out Vector3 position)
    {
        if (_serverLatest.TryGetValue(peerId, out var entry))
        {
            position = new Vector3(entry.X, entry.Y, entry.Z);
            return true;
        }
        position = Vector3.Zero;
        return false;
    }

    public bool TryGetServerLatest(int peerId, out Vector3 position, out float yaw, out float pitch, out bool isCrouching)
    {
        if (_serverLatest.TryGetValue(peerId, out var entry))
        {
            position   = new Vector3(entry.X, entry.Y, entry.Z);
            yaw        = entry.Yaw;
            pitch      = entry.Pitch;
            isCrouching = entry.IsCrouching;
            return true;
        }
        position = Vector3.Zero; yaw = 0; pitch = 0; isCrouching = false;
        return false;
    }

    public bool TryGetServerViewRay(int peerId, out Vector3 origin, out Vector3 forward)
    {
        if (_serverLatest.TryGetValue(peerId, out TransformEntry entry))
        {
            origin  = new Vector3(entry.ViewOriginX, entry.ViewOriginY, entry.ViewOriginZ);
            // A stored forward that can't be normalized is replaced by the direction from yaw and
            // pitch.
            forward = PlayerTransformValidator.NormalizeOrFallback(
                new Vector3(entry.ViewForwardX, entry.ViewForwardY, entry.ViewForwardZ),
                PlayerTransformValidator.ForwardFromYawPitch(entry.Yaw, entry.Pitch));
            return true;
        }

        origin  = Vector3.Zero;
        // With no entry, callers get a zero origin looking along Godot's default forward (-Z).
        forward = Vector3.Forward;
        return false;
    }

    /// <summary>Returns current server-side transforms for snapshot serialization.</summary>
    public TransformEntry[] GetServerTransforms()
    {
        var entries = new TransformEntry[_serverLatest.Count];
        int i = 0;
        foreach (var e in _serverLatest.Values) entries[i++] = e;
        return entries;
    }

    public void ClearSceneTransforms()
    {
        _serverLatest.Clear();
        _clientSamples.Clear();
        _validation.Clear();
    }

    /// <summary>Applies a snapshot on the client, snapping positions without interpolation.</summary>
    public void ApplySnapshot(TransformEntry[] entries)
    {
        // One timestamp for every entry, so each peer gets equal prev/next times and snaps.
        ulong now = Time.GetTicksMsec();
        foreach (var entry in entries)
            StoreClientSample(entry, now, preservePrevious: false);
    }

    /// <summary>Returns the latest remote position + rotation recorded on this client.</summary>
    public bool TryGetClientLatest(int peerId, out Vector3 position, out float yaw, out float pitch)
    {
        if (_clientSamples.TryGetValue(peerId, out var pair))
        {
            position = pair.next.Position;
            yaw      = pair.next.Yaw;
            pitch    = pair.next.Pitch;
            return true;
        }
        position = Vector3.Zero; yaw = 0f; pitch = 0f;
        return false;
    }

    /// <summary>
    /// Interpolates one remote peer's buffered transform at the given render time.
    /// </summary>
    public bool TryGetInterpolated(
        int peerId,
        ulong renderTimeMs,
        out Vector3 position,
        out float yaw,
        out float pitch,
        out bool isCrouching,
        out PawnMovementMode movementMode,
        out bool isMovingOnFloor,
        out Vector2 locomotionBlend)
    {
        position = Vector3.Zero;
        yaw = 0f;
        pitch = 0f;
        isCrouching = false;
        movementMode = PawnMovementMode.Walk;
        isMovingOnFloor = false;
        locomotionBlend = Vector2.Zero;

        if (!_clientSamples.TryGetValue(peerId, out var pair)) return false;
        Sample prev = pair.prev;
        Sample next = pair.next;

        // Equal times would divide by zero below. Past the newest sample, hold it rather than
        // extrapolate.
        if (next.TimeMs == prev.TimeMs || renderTimeMs >= next.TimeMs)
        {
            position    = next.Position;
            yaw         = next.Yaw;
            pitch       = next.Pitch;
            isCrouching = next.IsCrouching;
            movementMode = next.MovementMode;
            isMovingOnFloor = next.IsMovingOnFloor;
            locomotionBlend = next.LocomotionBlend;
            return true;
        }

        // Before the older sample, hold it. Reaching the blend therefore guarantees prev < render
        // < next, so t lies strictly between 0 and 1.
        if (renderTimeMs <= prev.TimeMs)
        {
            position    = prev.Position;
            yaw         = prev.Yaw;
            pitch       = prev.Pitch;
            isCrouching = prev.IsCrouching;
            movementMode = prev.MovementMode;
            isMovingOnFloor = prev.IsMovingOnFloor;
            locomotionBlend = prev.LocomotionBlend;
            return true;
        }

        // Example: prev at 1000 ms, next at 1100 ms, render at 1040 ms gives t = 40 / 100 = 0.4.
        float t = (float)(renderTimeMs - prev.TimeMs) / (float)(next.TimeMs - prev.TimeMs);
        position    = prev.Position.Lerp(next.Position, t);
        // LerpAngle takes the shorter way around the wrap, so yaw crossing ±π doesn't spin the
        // long way.
        yaw         = Mathf.LerpAngle(prev.Yaw, next.Yaw, t);
        pitch       = Mathf.LerpAngle(prev.Pitch, next.Pitch, t);
        // Discrete states are not blended; they switch to the newer sample as soon as blending
        // starts.
        isCrouching = next.IsCrouching;
        movementMode = next.MovementMode;
        isMovingOnFloor = next.IsMovingOnFloor;
        locomotionBlend = prev.LocomotionBlend.Lerp(next.LocomotionBlend, t);
        return true;
    }

    private void AcceptTransform(int peerId, uint sequence, TransformEntry entry)
    {
        _serverLatest[peerId] = entry;
        ValidationStateFor(peerId).MarkAccepted(sequence, Services.NetworkTick.CurrentTick, entry);
        ServerTransformUpdated?.Invoke(entry);
    }

    private void RejectTransform(int peerId, uint sequence, PlayerTransformValidationState state, PlayerTransformRejectionReason reason, bool shouldCorrect)
    {
        ulong tick = Services.NetworkTick.CurrentTick;
        // Logging is throttled per peer, so a flood of bad packets doesn't flood the log.
        if (state.ShouldLogReject(tick))
            Log.Warn("Transforms", $"Rejected transform from peer {peerId}: {reason} (seq={sequence}, rejects={state.RejectedPacketCount})");

        // A correction is sent only when the validator asks for one, an earlier accepted entry
        // exists to send back, and the peer's correction rate allows it.
        if (!shouldCorrect || !state.HasAcceptedTransform || !state.ShouldSendCorrection(tick))
            return;

        Services.Transport.SendPacket(peerId, new PlayerTransformCorrectionPacket
        {
            RejectedSequence = sequence,
            Transform        = PlayerTransformValidator.CloneEntry(state.LastAcceptedEntry),
        });
    }

    /// <summary>
    /// State is created on first use, including for packets from peers not in the match. It lives
    /// until disconnect or ClearSceneTransforms.
    /// </summary>
    private PlayerTransformValidationState ValidationStateFor(int peerId)
    {
        if (_validation.TryGetValue(peerId, out PlayerTransformValidationState? state))
            return state;

        state = new PlayerTransformValidationState();
        _validation[peerId] = state;
        return state;
    }

    private PlayerTransformValidationContext ValidationContextFor(int peerId)
    {
        var player = Match.Players.Find(peerId);
        return new PlayerTransformValidationContext(
            peerExists:            player != null,
            peerAlive:             player?.IsAlive == true,
            sceneTransitionActive: Match.SceneDirector.IsServerTransitionInProgress,
            currentTick:           Services.NetworkTick.CurrentTick);
    }

    private void StoreClientSample(TransformEntry entry, ulong arrivalMs, bool preservePrevious)
    {
        var sample = BuildSample(entry, arrivalMs);
        if (preservePrevious && _clientSamples.TryGetValue(entry.PeerId, out var existing))
            _clientSamples[entry.PeerId] = (existing.next, sample);
        else
            _clientSamples[entry.PeerId] = (sample, sample);
    }

    private static Sample BuildSample(TransformEntry entry, ulong arrivalMs)
    {
        // Non-finite angles become 0 so NaN never reaches the angle interpolation.
        float yaw = float.IsFinite(entry.Yaw) ? PlayerTransformValidator.NormalizeYaw(entry.Yaw) : 0f;
        float pitch = float.IsFinite(entry.Pitch) ? PlayerTransformValidator.ClampPitch(entry.Pitch) : 0f;
        return new Sample(
            Position:        new Vector3(entry.X, entry.Y, entry.Z),
            Yaw:             yaw,
            Pitch:           pitch,
            IsCrouching:     entry.IsCrouching,
            MovementMode:    PlayerTransformValidator.NormalizeMovementMode(entry.MovementMode, entry.IsCrouching),
            IsMovingOnFloor: entry.IsMovingOnFloor,
            LocomotionBlend: PlayerTransformValidator.ClampBlendPosition(new Vector2(entry.LocomotionBlendX, entry.LocomotionBlendY)),
            ViewOrigin:      new Vector3(entry.ViewOriginX, entry.ViewOriginY, entry.ViewOriginZ),
            ViewForward:     PlayerTransformValidator.NormalizeOrFallback(new Vector3(entry.ViewForwardX, entry.ViewForwardY, entry.ViewForwardZ), PlayerTransformValidator.ForwardFromYawPitch(yaw, pitch)),
            TimeMs:          arrivalMs);
    }

    private static TransformEntry BuildEntry(int peerId, PlayerWorldPose pose, PawnMovementMode mode, bool isMovingOnFloor, Vector2 locomotionBlend)
    {
        // A non-finite pose falls back to the origin and zero angles rather than being broadcast.
        Vector3 position = PlayerTransformValidator.IsFinite(pose.Position) ? pose.Position : Vector3.Zero;
        float yaw = float.IsFinite(pose.Yaw) ? PlayerTransformValidator.NormalizeYaw(pose.Yaw) : 0f;
        float pitch = float.IsFinite(pose.Pitch) ? PlayerTransformValidator.ClampPitch(pose.Pitch) : 0f;
        // View origin is the pawn position raised to camera height, which differs when crouching.
        Vector3 viewOrigin = position + new Vector3(0f, ButlersMansion.Game.Pawn.PawnDimensions.Default.CameraY(pose.IsCrouching), 0f);
        Vector3 viewForward = PlayerTransformValidator.ForwardFromYawPitch(yaw, pitch);
        return new TransformEntry
        {
            PeerId       = peerId,
            X            = position.X,
            Y            = position.Y,
            Z            = position.Z,
            Yaw          = yaw,
            Pitch        = pitch,
            IsCrouching  = pose.IsCrouching,
            MovementMode = PlayerTransformValidator.NormalizeMovementMode(mode, pose.IsCrouching),
            IsMovingOnFloor = isMovingOnFloor,
            LocomotionBlendX = PlayerTransformValidator.ClampBlendAxis(locomotionBlend.X),
            LocomotionBlendY = PlayerTransformValidator.ClampBlendAxis(locomotionBlend.Y),
            ViewOriginX  = viewOrigin.X,
            ViewOriginY  = viewOrigin.Y,
            ViewOriginZ  = viewOrigin.Z,
            ViewForwardX = viewForward.X,
            ViewForwardY = viewForward.Y,
            ViewForwardZ = viewForward.Z,
        };
    }
}
