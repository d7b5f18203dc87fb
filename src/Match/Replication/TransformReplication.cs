/*
 * Keeps player transforms in step across a match. On the server, each peer's transform packets are
 * checked, or replaced by the pose of a world object the peer occupies, then stored as that peer's
 * latest entry with a history by sequence; all stored entries are broadcast on each network tick.
 * Rejected packets can send a correction back to the sender. On the client, broadcasts,
 * corrections and snapshots feed per-peer buffers that callers sample by render time. Action
 * checks resolve a pose from the latest entry, the history or a fresh validation, and snapshots
 * serialize the server map with MessagePack.
 */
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
    /// <summary>
    /// Used both to write and to read snapshots, so both sides share one resolver, and reading runs
    /// with MessagePack's untrusted-data limits.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);
    public string SnapshotKey => "transforms";
    public int SnapshotOrder => 20;

    /// <summary>Last server-tick from a WorldTransformsPacket; older or equal ticks are ignored.</summary>
    private ulong _latestServerTick;

    /// <summary>
    /// Server side: the last accepted or forced entry per peer. OnTick broadcasts it, snapshots
    /// write it, the TryGetServer* queries read it, and actions without a sample fall back to it.
    /// </summary>
    private readonly Dictionary<int, TransformEntry>        _serverLatest = new();
    /// <summary>
    /// Server side: per peer, the recently accepted transforms by sequence, so an action can be
    /// checked against the pose its client sampled it at.
    /// </summary>
    private readonly Dictionary<int, AcceptedTransformHistory> _history = new();
    /// <summary>
    /// Client side: per peer, the buffered samples used for interpolation. Sample times are this
    /// machine's Time.GetTicksMsec clock (server ticks mapped by _tickClock, or arrival time for
    /// snaps), comparable only with local render times.
    /// </summary>
    private readonly Dictionary<int, RemoteTransformBuffer>  _clientSamples = new();
    /// <summary>
    /// Turns broadcast server ticks into local millisecond times, so samples from one packet stream
    /// share a steady timeline.
    /// </summary>
    private readonly RemoteServerTickClock _tickClock = new();
    /// <summary>
    /// Per-peer state created on first use by ValidationStateFor. It holds the last accepted
    /// sequence, tick and entry, reject counts and the gates for logging and corrections.
    /// </summary>
    private readonly Dictionary<int, PlayerTransformValidationState> _validation = new();
    /// <summary>
    /// Counters behind GetDiagnosticsSnapshot. They are fed by accepts, rejects, corrections and
    /// action resolutions.
    /// </summary>
    private readonly TransformReplicationDiagnostics _diagnostics = new();

    // ── Snapshot contributor ──────────────────────────────────────
    public byte[] WriteSnapshot() =>
        MessagePackSerializer.Serialize(GetServerTransforms(), MsgPackOpts);

    /// <summary>
    /// Takes the bytes WriteSnapshot produced and snaps every listed peer to its entry, with no
    /// interpolation.
    /// </summary>
    public void ReadSnapshot(byte[] data)
    {
        TransformEntry[]? entries = MessagePackSerializer.Deserialize<TransformEntry[]>(data, MsgPackOpts);
        ApplySnapshot(entries);
    }

    /// <summary>
    /// Raised on the server after a transform is accepted or forced, once the stored entry has
    /// already changed.
    /// </summary>
    public event Action<TransformEntry>? ServerTransformUpdated;
    /// <summary>
    /// Raised on the client after the corrected entry has been stored, so handlers see the buffer
    /// already snapped.
    /// </summary>
    public event Action<PlayerTransformCorrectionPacket>? ClientCorrectionReceived;

    /// <summary>
    /// The server handles player transform packets, and the client handles broadcasts and
    /// corrections. Disconnect cleanup and the per-tick broadcast are hooked for both roles, and
    /// _ExitTree removes the same subscriptions.
    /// </summary>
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
        Services.PacketRouter.UnsubscribeOwner(this);
        Services.Transport.PeerDisconnected -= OnPeerDisconnected;
        Services.NetworkTick.Tick           -= OnTick;
    }

    private void OnTick()
    {
        // Clients also receive the tick but return here, so only the server broadcasts.
        if (!Services.Transport.IsServer) return;
        // Broadcast latest server transforms so all clients stay in sync.
        var entries = new TransformEntry[_serverLatest.Count];
        // A fresh array is built on each tick, in dictionary enumeration order. Every tracked peer
        // is sent, whether or not its entry changed.
        int i = 0;
        foreach (var e in _serverLatest.Values) entries[i++] = e;
        Services.Transport.BroadcastPacket(new WorldTransformsPacket
        {
            ServerTick = Services.NetworkTick.CurrentTick,
            Entries    = entries,
        });
    }

    /// <summary>
    /// Server handler for a peer's own transform report. The reported pose is either validated in
    /// full or, when the peer occupies a world object, overridden by that object's pose.
    /// </summary>
    private void OnPlayerTransform(int peerId, PlayerTransformPacket p)
    {
        PlayerTransformValidationState state = ValidationStateFor(peerId);
        PlayerTransformValidationContext context = ValidationContextFor(peerId);

        // While the world-object system holds a pose for this peer, the client's coordinates are
        // ignored. Only the sequence metadata is checked, and the stored entry is built from the
        // occupancy pose in Walk mode, with no floor movement and a zero blend.
        if (Match.WorldObjects.TryGetServerOccupancyPose(peerId, out PlayerWorldPose pose))
        {
            PlayerTransformRejectionReason metadataResult = PlayerTransformValidator.ValidateMetadata(p.Sequence, state, context);
            if (metadataResult != PlayerTransformRejectionReason.None)
            {
                // The correction flag is false here, so a metadata reject while occupying never
                // sends a correction packet.
                RejectTransform(peerId, p.Sequence, state, metadataResult, false, new Vector3(p.X, p.Y, p.Z));
                return;
            }

            var occupancyEntry = BuildEntry(peerId, pose, PawnMovementMode.Walk, false, Vector2.Zero);
            AcceptTransform(peerId, p.Sequence, occupancyEntry);
            return;
        }

        // Outside occupancy, the full validator judges position, sequence and peer context
        // together.
        PlayerTransformValidationResult result = PlayerTransformValidator.Validate(peerId, p, state, context);
        // An accepted result that carries no entry is still treated as a rejection, so nothing
        // null is ever stored.
        if (!result.Accepted || result.Entry is null)
        {
            RejectTransform(peerId, p.Sequence, state, result.RejectionReason, result.ShouldCorrect, new Vector3(p.X, p.Y, p.Z));
            return;
        }

        AcceptTransform(peerId, p.Sequence, result.Entry);
    }

    /// <summary>
    /// Host-only: overrides server-side transform for a peer and broadcasts it immediately.
    /// </summary>
    public void ServerForceTransform(int peerId, PlayerWorldPose pose)
    {
        // Clients have no authority over stored transforms, so the call is ignored there.
        if (!Services.Transport.IsServer)
        {
            return;
        }

        var entry = BuildEntry(peerId, pose, PawnMovementMode.Walk, false, Vector2.Zero);
        _serverLatest[peerId] = entry;
        // Marks the forced entry in the peer's validation state without accepting a sequence. It
        // is also not added to the history, so later actions cannot find it by sequence.
        ValidationStateFor(peerId).MarkServerForced(Services.NetworkTick.CurrentTick, entry);
        ServerTransformUpdated?.Invoke(entry);

        // The tick is one past the current one, so clients that already took this tick's regular
        // broadcast do not drop it as old. Clients buffer it like any broadcast, as an
        // interpolated sample rather than a snap.
        Services.Transport.BroadcastPacket(new WorldTransformsPacket
        {
            ServerTick = Services.NetworkTick.CurrentTick + 1,
            Entries    = new[] { entry },
        });
    }

    /// <summary>
    /// Only server-side state is dropped. Client buffers for the peer stay until
    /// ClearSceneTransforms.
    /// </summary>
    private void OnPeerDisconnected(int peerId)
    {
        _serverLatest.Remove(peerId);
        _history.Remove(peerId);
        _validation.Remove(peerId);
    }

    private void OnWorldTransforms(WorldTransformsPacket wt)
    {
        // A tick of 0 stands for nothing received yet, so the first packet always passes. With 5
        // stored, a packet at tick 5 is dropped and one at tick 6 is kept.
        if (wt.ServerTick <= _latestServerTick && _latestServerTick != 0) return;
        _latestServerTick = wt.ServerTick;

        // Samples are timed by the server tick they were taken at, mapped onto this clock, so
        // packets delayed unevenly still sit at even spacing.
        ulong sampleMs = _tickClock.MapToClientTime(wt.ServerTick, Time.GetTicksMsec());
        // Every entry in one packet gets the same sample time.
        foreach (var entry in wt.Entries)
            StoreClientSample(entry, sampleMs, preservePrevious: true);
    }

    /// <summary>
    /// Client handler for a server rejection. The peer's buffer is snapped to the last accepted
    /// entry the server sent back.
    /// </summary>
    private void OnTransformCorrection(PlayerTransformCorrectionPacket packet)
    {
        // The correction distance is measured from the newest sample held for the peer, or 0 with
        // none.
        float correctionMeters = _clientSamples.TryGetValue(packet.Transform.PeerId, out var buffer)
            && buffer.TryGetLatest(out var latest)
                ? latest.Position.DistanceTo(PositionOf(packet.Transform))
                : 0f;
        // Recorded before the buffer is reset, while the old newest sample still exists to measure
        // from.
        _diagnostics.RecordClientCorrection(correctionMeters);
        // Timed by local arrival rather than by a server tick, because a correction packet carries
        // no tick.
        StoreClientSample(packet.Transform, Time.GetTicksMsec(), preservePrevious: false);
        ClientCorrectionReceived?.Invoke(packet);
    }

    /// <summary>The position a transform entry holds.</summary>
    public static Vector3 PositionOf(TransformEntry entry) => new Vector3(entry.X, entry.Y, entry.Z);

    /// <summary>
    /// The view ray a transform entry holds. A stored forward that can't be normalized is replaced
    /// by the direction from yaw and pitch.
    /// </summary>
    public static void GetViewRay(TransformEntry entry, out Vector3 origin, out Vector3 forward)
    {
        origin  = new Vector3(entry.ViewOriginX, entry.ViewOriginY, entry.ViewOriginZ);
        // The fallback direction uses the entry's yaw and pitch as stored, without normalizing
        // them first.
        forward = PlayerTransformValidator.NormalizeOrFallback(
            new Vector3(entry.ViewForwardX, entry.ViewForwardY, entry.ViewForwardZ),
            PlayerTransformValidator.ForwardFromYawPitch(entry.Yaw, entry.Pitch));
    }

    /// <summary>
    /// Server side: the transform an action is judged from, as <see cref="TryResolveActionTransform(int, PlayerActionTransform?, out TransformEntry, out PlayerTransformRejectionReason, out ActionTransformResolutionPath)"/>
    /// resolves it, without the path taken.
    /// </summary>
    public bool TryResolveActionTransform(
        int peerId,
        PlayerActionTransform? movement,
        out TransformEntry actionTransform,
        out PlayerTransformRejectionReason rejectionReason)
        => TryResolveActionTransform(peerId, movement, out actionTransform, out rejectionReason, out _);

    /// <summary>
    /// Server side: the transform an action is judged from. Without a sample the peer's latest
    /// accepted transform stands in; a sample already accepted under its sequence comes from the
    /// history; any other sample is validated like a transform packet, against the current state
    /// when it is newer than the last accepted one and against the last accepted pose when older.
    /// Resolving never changes the peer's stored transform. Every call is counted in the
    /// diagnostics.
    /// </summary>
    public bool TryResolveActionTransform(
        int peerId,
        PlayerActionTransform? movement,
        out TransformEntry actionTransform,
        out PlayerTransformRejectionReason rejectionReason,
        out ActionTransformResolutionPath resolutionPath)
    {
        // Starts as None, so every successful path reports no rejection.
        rejectionReason = PlayerTransformRejectionReason.None;
        // Matches both a null movement and a movement whose sample is null.
        if (movement?.Sample is not TransformEntry sample)
        {
            if (_serverLatest.TryGetValue(peerId, out TransformEntry? latest))
            {
                actionTransform = PlayerTransformValidator.CloneEntry(latest);
                return ResolvedAction(ActionTransformResolutionPath.LatestFallback, out resolutionPath);
            }

            // No sample and nothing accepted yet: the server has no pose to judge the action by.
            actionTransform = new TransformEntry();
            return RejectedAction(PlayerTransformRejectionReason.UnknownPeer, ref rejectionReason, out resolutionPath);
        }

        // An exact sequence match returns the entry accepted under it, whatever the sample now
        // claims.
        if (_history.TryGetValue(peerId, out AcceptedTransformHistory? history) &&
            history.TryGet(movement.Sequence, out actionTransform))
        {
            return ResolvedAction(ActionTransformResolutionPath.History, out resolutionPath);
        }

        PlayerTransformValidationState state = ValidationStateFor(peerId);
        PlayerTransformValidationContext context = ValidationContextFor(peerId);
        // The sample is rebuilt as a packet under the action's sequence, so it passes through the
        // same validator as a live report.
        PlayerTransformPacket packet = ToPacket(movement.Sequence, sample);
        // A sequence counts as stale only once something has been accepted; before that, no sample
        // can be stale.
        bool stale = state.HasAcceptedSequence &&
            PlayerTransformValidator.ValidateMetadata(movement.Sequence, state, context) == PlayerTransformRejectionReason.StaleSequence;
        PlayerTransformValidationState checkState = state;
        if (stale)
        {
            // An older sample is checked without its sequence, against the last accepted pose.
            checkState = new PlayerTransformValidationState();
            checkState.MarkServerForced(state.LastAcceptedServerTick, state.LastAcceptedEntry);
        }

        PlayerTransformValidationResult result = PlayerTransformValidator.Validate(peerId, packet, checkState, context);
        if (!result.Accepted || result.Entry is null)
        {
            actionTransform = new TransformEntry();
            return RejectedAction(result.RejectionReason, ref rejectionReason, out resolutionPath);
        }

        // The validated entry is returned but never stored, and it is never added to the history.
        actionTransform = result.Entry;
        return ResolvedAction(
            stale ? ActionTransformResolutionPath.StaleAccepted : ActionTransformResolutionPath.FreshAccepted,
            out resolutionPath);
    }

    /// <summary>Counters of this side of the match, with the sizes of its buffers.</summary>
    public TransformReplicationDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        // Sums buffer sizes over all peers for each call, so the cost grows with the number of
        // tracked peers.
        int historySamples = 0;
        foreach (AcceptedTransformHistory history in _history.Values)
            historySamples += history.Count;
        int bufferedSamples = 0;
        foreach (RemoteTransformBuffer buffer in _clientSamples.Values)
            bufferedSamples += buffer.Count;
        // The role comes only from IsServer, so a host is reported as a server and never as a
        // client.
        bool isServer = Services.Transport.IsServer;
        return _diagnostics.CreateSnapshot(
            hasServer: isServer,
            hasClient: !isServer,
            serverTrackedPeers: _serverLatest.Count,
            serverHistorySamples: historySamples,
            clientBufferedPeers: _clientSamples.Count,
            clientBufferedSamples: bufferedSamples);
    }

    /// <summary>
    /// Records the path and returns true, so each success path ends in one return expression.
    /// </summary>
    private bool ResolvedAction(ActionTransformResolutionPath path, out ActionTransformResolutionPath resolutionPath)
    {
        resolutionPath = path;
        _diagnostics.RecordActionResolution(path);
        return true;
    }

    /// <summary>
    /// Writes the reason through the ref and records it with the Rejected path, so diagnostics
    /// count rejections by reason.
    /// </summary>
    private bool RejectedAction(
        PlayerTransformRejectionReason reason,
        ref PlayerTransformRejectionReason rejectionReason,
        out ActionTransformResolutionPath resolutionPath)
    {
        rejectionReason = reason;
        resolutionPath = ActionTransformResolutionPath.Rejected;
        _diagnostics.RecordActionResolution(ActionTransformResolutionPath.Rejected, reason);
        return false;
    }

    /// <summary>A sampled entry as the transform packet that would have carried it.</summary>
    private static PlayerTransformPacket ToPacket(uint sequence, TransformEntry entry)
    {
        // PeerId is not copied, because the validator receives the peer id separately.
        return new PlayerTransformPacket
        {
            X = entry.X,
            Y = entry.Y,
            Z = entry.Z,
            Yaw = entry.Yaw,
            Pitch = entry.Pitch,
            IsCrouching = entry.IsCrouching,
            MovementMode = entry.MovementMode,
            IsMovingOnFloor = entry.IsMovingOnFloor,
            LocomotionBlendX = entry.LocomotionBlendX,
            LocomotionBlendY = entry.LocomotionBlendY,
            ViewOriginX = entry.ViewOriginX,
            ViewOriginY = entry.ViewOriginY,
            ViewOriginZ = entry.ViewOriginZ,
            ViewForwardX = entry.ViewForwardX,
            ViewForwardY = entry.ViewForwardY,
            ViewForwardZ = entry.ViewForwardZ,
            Sequence = sequence,
        };
    }

    /// <summary>
    /// On a miss the position is Vector3.Zero; callers must check the return value rather than the
    /// position.
    /// </summary>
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

    /// <summary>
    /// On a miss the forward is Godot's Vector3.Forward, so the ray still has unit length.
    /// </summary>
    public bool TryGetServerViewRay(int peerId, out Vector3 origin, out Vector3 forward)
    {
        if (_serverLatest.TryGetValue(peerId, out TransformEntry? entry))
        {
            GetViewRay(entry, out origin, out forward);
            return true;
        }

        origin  = Vector3.Zero;
        forward = Vector3.Forward;
        return false;
    }

    /// <summary>Returns current server-side transforms for snapshot serialization.</summary>
    public TransformEntry[] GetServerTransforms()
    {
        // Builds the same array as the tick broadcast, in dictionary order.
        var entries = new TransformEntry[_serverLatest.Count];
        int i = 0;
        foreach (var e in _serverLatest.Values) entries[i++] = e;
        return entries;
    }

    /// <summary>
    /// _latestServerTick and the tick clock are kept, so later broadcasts are still filtered
    /// against the last tick seen.
    /// </summary>
    public void ClearSceneTransforms()
    {
        _serverLatest.Clear();
        _history.Clear();
        _clientSamples.Clear();
        _validation.Clear();
    }

    /// <summary>Applies a snapshot on the client, snapping positions without interpolation.</summary>
    public void ApplySnapshot(TransformEntry[] entries)
    {
        // All entries share one local time and reset their buffers. Peers absent from the snapshot
        // keep their buffered samples.
        ulong now = Time.GetTicksMsec();
        foreach (var entry in entries)
            StoreClientSample(entry, now, preservePrevious: false);
    }

    /// <summary>Returns the latest remote position + rotation recorded on this client.</summary>
    public bool TryGetClientLatest(int peerId, out Vector3 position, out float yaw, out float pitch)
    {
        // Returns the newest buffered sample as it stands, with no interpolation or prediction.
        if (_clientSamples.TryGetValue(peerId, out var buffer) && buffer.TryGetLatest(out var latest))
        {
            position = latest.Position;
            yaw      = latest.Yaw;
            pitch    = latest.Pitch;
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
        // Defaults are set first, so the out values are defined when the peer has no buffer or no
        // usable sample.
        position = Vector3.Zero;
        yaw = 0f;
        pitch = 0f;
        isCrouching = false;
        movementMode = PawnMovementMode.Walk;
        isMovingOnFloor = false;
        locomotionBlend = Vector2.Zero;

        // Between samples the pose is blended (angles the short way round, discrete states from
        // the newer sample); past the newest it is predicted for at most
        // RemoteTransformBuffer.DefaultMaxExtrapolationMs, and before the oldest the oldest holds.
        if (!_clientSamples.TryGetValue(peerId, out var buffer) ||
            !buffer.TrySample(renderTimeMs, RemoteTransformBuffer.DefaultMaxExtrapolationMs, out var sample))
            return false;

        // Discrete states already come from the sample, so they are copied straight through.
        position        = sample.Position;
        yaw             = sample.Yaw;
        pitch           = sample.Pitch;
        isCrouching     = sample.IsCrouching;
        movementMode    = sample.MovementMode;
        isMovingOnFloor = sample.IsMovingOnFloor;
        locomotionBlend = sample.LocomotionBlend;
        return true;
    }

    /// <summary>
    /// Order matters here: the latest entry and validation state are updated before the history,
    /// and the event fires last, so handlers see the fully updated state.
    /// </summary>
    private void AcceptTransform(int peerId, uint sequence, TransformEntry entry)
    {
        _serverLatest[peerId] = entry;
        ValidationStateFor(peerId).MarkAccepted(sequence, Services.NetworkTick.CurrentTick, entry);
        if (!_history.TryGetValue(peerId, out AcceptedTransformHistory? history))
        {
            // A history is created for the peer on its first accepted transform.
            history = new AcceptedTransformHistory();
            _history[peerId] = history;
        }

        history.Add(sequence, entry);
        _diagnostics.RecordAcceptedTransform();
        ServerTransformUpdated?.Invoke(entry);
    }

    /// <summary>
    /// Server side: counts the rejection, may log it and may send the peer its last accepted pose
    /// back.
    /// </summary>
    private void RejectTransform(int peerId, uint sequence, PlayerTransformValidationState state, PlayerTransformRejectionReason reason, bool shouldCorrect, Vector3 reportedPosition)
    {
        ulong tick = Services.NetworkTick.CurrentTick;
        _diagnostics.RecordRejectedTransform(reason);
        // The state limits logging by tick, so a flood of bad packets does not flood the log.
        if (state.ShouldLogReject(tick))
            Log.Warn("Transforms", $"Rejected transform from peer {peerId}: {reason} (seq={sequence}, rejects={state.RejectedPacketCount})");

        // A correction needs three things: the validator asked for it, an accepted entry exists to
        // send back, and the per-tick gate in the state allows it.
        if (!shouldCorrect || !state.HasAcceptedTransform || !state.ShouldSendCorrection(tick))
            return;

        Services.Transport.SendPacket(peerId, new PlayerTransformCorrectionPacket
        {
            RejectedSequence = sequence,
            Transform        = PlayerTransformValidator.CloneEntry(state.LastAcceptedEntry),
        });
        // Records how far the reported position was from the last accepted one.
        _diagnostics.RecordServerCorrection(reportedPosition.DistanceTo(state.LastAcceptedPosition));
    }

    /// <summary>
    /// Creates and stores state on first use, so any peer id gets one, even before it is known to
    /// the match.
    /// </summary>
    private PlayerTransformValidationState ValidationStateFor(int peerId)
    {
        if (_validation.TryGetValue(peerId, out PlayerTransformValidationState? state))
            return state;

        state = new PlayerTransformValidationState();
        _validation[peerId] = state;
        return state;
    }

    /// <summary>
    /// Built fresh for each call from the current match. An unknown peer counts as not alive
    /// because of the == true test.
    /// </summary>
    private PlayerTransformValidationContext ValidationContextFor(int peerId)
    {
        var player = Match.Players.Find(peerId);
        return new PlayerTransformValidationContext(
            PeerKnown:                 player != null,
            PeerAlive:                 player?.IsAlive == true,
            SceneTransitionInProgress: Match.SceneDirector.IsServerTransitionInProgress,
            ServerTick:                Services.NetworkTick.CurrentTick);
    }

    /// <summary>
    /// Adds the sample to the peer's buffer, or with preservePrevious false drops the buffered
    /// history so the peer snaps to it.
    /// </summary>
    private void StoreClientSample(TransformEntry entry, ulong sampleMs, bool preservePrevious)
    {
        // Buffers are keyed by the entry's own PeerId, and one is created on the first sample for
        // that id.
        var sample = BuildSample(entry, sampleMs);
        if (!_clientSamples.TryGetValue(entry.PeerId, out var buffer))
        {
            buffer = new RemoteTransformBuffer();
            _clientSamples[entry.PeerId] = buffer;
        }

        if (preservePrevious)
            buffer.Add(sample);
        else
            buffer.Reset(sample);
    }

    /// <summary>
    /// Non-finite yaw or pitch becomes 0 before normalizing or clamping. Movement mode is
    /// normalized against the crouch flag, and the view forward falls back to the direction from
    /// the cleaned angles.
    /// </summary>
    private static RemoteTransformSample BuildSample(TransformEntry entry, ulong arrivalMs)
    {
        float yaw = float.IsFinite(entry.Yaw) ? PlayerTransformValidator.NormalizeYaw(entry.Yaw) : 0f;
        float pitch = float.IsFinite(entry.Pitch) ? PlayerTransformValidator.ClampPitch(entry.Pitch) : 0f;
        return new RemoteTransformSample(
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

    /// <summary>
    /// Turns a pose into a full entry. A non-finite position becomes the origin and non-finite
    /// angles become 0. Yaw is normalized, pitch clamped and blend axes clamped, and the movement
    /// mode is normalized against crouching.
    /// </summary>
    private static TransformEntry BuildEntry(int peerId, PlayerWorldPose pose, PawnMovementMode mode, bool isMovingOnFloor, Vector2 locomotionBlend)
    {
        Vector3 position = PlayerTransformValidator.IsFinite(pose.Position) ? pose.Position : Vector3.Zero;
        float yaw = float.IsFinite(pose.Yaw) ? PlayerTransformValidator.NormalizeYaw(pose.Yaw) : 0f;
        float pitch = float.IsFinite(pose.Pitch) ? PlayerTransformValidator.ClampPitch(pose.Pitch) : 0f;
        // The view origin sits above the position at the default pawn's camera height for the
        // pose's crouch state.
        Vector3 viewOrigin = position + new Vector3(0f, ButlersMansion.Game.Pawn.PawnDimensions.Default.CameraY(pose.IsCrouching), 0f);
        // The forward always comes from the cleaned yaw and pitch, so a built entry never needs
        // the view-ray fallback.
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
