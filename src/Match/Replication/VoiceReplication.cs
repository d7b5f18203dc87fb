using System;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.Voice;
using ButlersMansion.Game.Voice.Playback;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Replication;

public partial class VoiceReplication : MatchSystem
{
    private readonly record struct RateWindow(ulong StartMs, int Count);

    private readonly record struct VoiceRouting(sbyte GainDb, ushort LowPassCutoffHz);

    // Cache key: ordered (senderPeerId, targetPeerId). Ordered because voice
    // reception is one-way (the listener receives the sender's frames).
    private readonly record struct RoutingCacheEntry(
        VoiceRouting Routing,
        ulong ComputedAtMs,
        Vector3 SenderPos,
        Vector3 ListenerPos);

    [Export] public int MaxFramesPerSecondPerPeer { get; set; } = 65;
    [Export] public int MaxPayloadBytes { get; set; } = VoiceConstants.MaxOpusPacketBytes;
    [Export] public float MaxRelayDistance { get; set; } = 35f;
    [Export] public uint JitterDelayMs { get; set; } = 60;

    // HRTF attenuation parameters. ReferenceDistance is where the sound is
    // full volume; beyond that, every doubling costs -6 dB.
    [Export] public float ReferenceDistance { get; set; } = 2f;
    [Export] public sbyte MinGainDb { get; set; } = -40;

    // Per-pair obstruction lookup can be expensive on busy mansion
    // geometry; cache results for a short window so moving a player by a
    // few centimetres doesn't trigger a fresh physics-space query every
    // frame. Cache key includes a position epsilon check so large moves
    // still re-evaluate.
    [Export] public uint RoutingCacheLifetimeMs { get; set; } = 100;
    [Export] public float RoutingCacheMoveThreshold { get; set; } = 0.5f;

    // Time after the last arrived frame during which a peer still counts
    // as "speaking" for HUD highlight purposes. Generous enough to bridge
    // small network gaps so the highlight doesn't strobe during normal
    // voice cadence; short enough to drop off when someone stops talking.
    [Export] public uint VoiceActivityWindowMs { get; set; } = 250;

    /// <summary>
    /// Farthest distance in metres a whisper carries; the pawn's whisper ring is drawn at this
    /// radius.
    /// </summary>
    [Export] public float WhisperMaxRelayDistance { get; set; } = 3f;

    /// <summary>
    /// Height above a pawn's origin at which its voice leaves and is heard, used to raise both
    /// endpoints of a voice route off the floor.
    /// </summary>
    [Export] public float VoiceEndpointHeight { get; set; } = 1.6f;

    /// <summary>
    /// Obstruction in dB at or above which a voice route with no clear sampled ray is blocked
    /// outright instead of attenuated.
    /// </summary>
    [Export] public float HardBlockObstructionDb { get; set; } = AudioPropagationConstants.DefaultHardBlockObstructionDb;

    // Spread of the extra rays an occlusion query casts around the straight line, and how far the
    // combined loss moves from the clearest ray toward the mean of all rays.
    [Export] public float ObstructionSampleHorizontalRadius { get; set; } = AudioOcclusionQueryOptions.Default.HorizontalSampleRadius;
    [Export] public float ObstructionSampleVerticalRadius { get; set; } = AudioOcclusionQueryOptions.Default.VerticalSampleRadius;
    [Export] public float PartialOcclusionBlend { get; set; } = AudioOcclusionQueryOptions.Default.PartialOcclusionBlend;

    private readonly Dictionary<int, RateWindow> _rateWindows = new();
    private readonly Dictionary<int, RemoteVoiceStream> _streams = new();
    private readonly Dictionary<(int, int), RoutingCacheEntry> _routingCache = new();
    private readonly Dictionary<int, ulong> _lastActivityMs = new();
    private readonly List<int> _activeSpeakerScratch = new();
    private MatchPlayers? _players;
    private uint _nextLocalOutgoingSequence;
    private bool _isServer;
    private float _localTransmitLevel01;
    private VoiceSpeechMode _localTransmitMode = VoiceSpeechMode.Normal;
    private Action<VoiceDropReason>? _dropSink;

    // Diagnostics counters. Drops can be reported from a capture device's own thread, so every
    // counter is changed through Interlocked.
    private ulong _framesRelayed;
    private ulong _framesOutOfRange;
    private ulong _framesReceived;
    private ulong _encoderDrops;
    private ulong _serverDrops;
    private ulong _listenerDrops;
    private int _lastDropReason;

    /// <summary>
    /// One sink for the drops of every stage (capture encoder, server relay, listener stream); each
    /// report is counted in <see cref="CreateDiagnosticsSnapshot"/>. The same delegate is returned
    /// on every read.
    /// </summary>
    public Action<VoiceDropReason> DropSink => _dropSink ??= RecordDrop;

    /// <summary>Level (0..1) of the loudest frame the local player last sent.</summary>
    public float LocalTransmitLevel01 => _localTransmitLevel01;

    /// <summary>Speech mode of the local player's last sent frames.</summary>
    public VoiceSpeechMode LocalTransmitMode => _localTransmitMode;

    public override void _Ready()
    {
        _isServer = Services.Transport.IsServer;
        if (_isServer)
        {
            Services.PacketRouter.OnServer<VoiceFrameRequestPacket>(this, OnVoiceFrameRequest);
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
        }
        else
        {
            Services.PacketRouter.OnClient<VoiceFramePacket>(this, OnVoiceFrame);
            _players = Match.Players;
            _players.Changed += OnPlayersChanged;
            // The dead player's capture and the dead voices' playback live beside the relay.
            var deadVoice = new DeadVoiceChatController { Name = "DeadVoice" };
            deadVoice.Initialize(Match);
            AddChild(deadVoice);
        }
    }

    public override void _ExitTree()
    {
        Services.PacketRouter.UnsubscribeOwner(this);
        if (_isServer)
        {
            Services.Transport.PeerDisconnected -= OnPeerDisconnected;
            return;
        }
        // The players node may already be freed by the time this node leaves the tree. The server
        // never subscribed to Changed and has already returned.
        if (_players != null && IsInstanceValid(_players))
            _players.Changed -= OnPlayersChanged;
    }

    public override void _Process(double delta)
    {
        // Streams are only fed on clients, so the server never drains them.
        if (_isServer || _streams.Count == 0)
            return;
        var now = Time.GetTicksMsec();
        foreach (var stream in _streams.Values)
            stream.Process(now, JitterDelayMs);
    }

    public RemoteVoiceStream? TryGetStream(int senderPeerId) =>
        _streams.TryGetValue(senderPeerId, out var stream) ? stream : null;

    /// <summary>
    /// Post-increment, so the first sequence is 0. uint arithmetic is unchecked by default, so the
    /// counter wraps to 0 after its maximum.
    /// </summary>
    public uint AllocateLocalOutgoingSequence() => _nextLocalOutgoingSequence++;

    private void OnVoiceFrameRequest(int peerId, VoiceFrameRequestPacket packet)
    {
        if (!IsValidVoiceFrame(peerId, packet))
            return;
        var nowMs = Time.GetTicksMsec();

        // Targets come from connected transport peers, not the player list. Validation ran once
        // above, so one frame counts once against the rate limit however many listeners receive
        // it.
        var sender = Match.Players.Find(peerId);
        foreach (var targetPeerId in Services.Transport.ConnectedPeerIds)
        {
            if (targetPeerId == peerId)
                continue;
            // Living speech reaches living listeners by proximity; the dead hear each other
            // everywhere at full level. No spectate target is known here, so a dead listener
            // does not hear the living.
            var audience = VoiceAudiencePolicy.Evaluate(sender, Match.Players.Find(targetPeerId), null);
            if (!audience.Allowed)
                continue;
            VoiceRouting routing = default;
            if (audience.Route == VoiceAudienceRoute.LiveProximity &&
                !TryComputeRouting(peerId, audience.FocusPeerId, nowMs, out routing))
            {
                System.Threading.Interlocked.Increment(ref _framesOutOfRange);
                continue;
            }
            System.Threading.Interlocked.Increment(ref _framesRelayed);
            Services.Transport.SendPacket(targetPeerId, new VoiceFramePacket
            {
                SenderPeerId = peerId,
                Sequence = packet.Sequence,
                Payload = packet.Payload,
                GainDb = routing.GainDb,
                LowPassCutoffHz = routing.LowPassCutoffHz
            });
        }
    }

    private bool IsValidVoiceFrame(int peerId, VoiceFrameRequestPacket packet)
    {
        var sender = Match.Players.Find(peerId);
        if (sender == null)
        {
            Log.Warn("Voice", $"Ignoring voice frame from unknown peer {peerId}");
            return false;
        }
        // A dead sender passes here; VoiceAudiencePolicy keeps its frames among the dead.
        if (packet.Payload.Length == 0 || packet.Payload.Length > MaxPayloadBytes)
        {
            Log.Warn("Voice", $"Ignoring invalid voice payload from peer {peerId}: {packet.Payload.Length} bytes");
            RecordDrop(VoiceDropReason.ServerInvalidPayload);
            return false;
        }
        // Rate is checked last, so frames rejected for an unknown sender or a bad payload
        // never use up the sender's per-second budget.
        if (AcceptRate(peerId))
            return true;
        RecordDrop(VoiceDropReason.ServerRateLimit);
        return false;
    }

    // Returns true to send (the caller may consult `routing`) or false to
    // skip the target entirely (distance gate). Uses a short-lived per-pair
    // cache keyed on (sender, listener) so back-to-back packets between the
    // same pair don't repeat the physics query — which is surprisingly
    // expensive on busy mansion geometry.
    private bool TryComputeRouting(int senderPeerId, int targetPeerId, ulong nowMs, out VoiceRouting routing)
    {
        routing = default;
        // When either position is unknown the frame is still sent, with default routing: 0 dB gain
        // and a cutoff of 0.
        if (!Match.Transforms.TryGetServerLatest(senderPeerId, out var senderPos))
            return true;
        if (!Match.Transforms.TryGetServerLatest(targetPeerId, out var listenerPos))
            return true;

        var distance = senderPos.DistanceTo(listenerPos);
        // The distance gate runs before the cache lookup, so leaving range takes effect on the
        // very next frame even while a cached entry is still fresh. A MaxRelayDistance of zero or
        // less turns the gate off.
        if (MaxRelayDistance > 0f && distance > MaxRelayDistance)
            return false;

        var key = (senderPeerId, targetPeerId);
        if (_routingCache.TryGetValue(key, out var cached)
            && IsCacheFresh(cached, senderPos, listenerPos, nowMs))
        {
            routing = cached.Routing;
            return true;
        }

        routing = ComputeRoutingFresh(senderPos, listenerPos, distance);
        _routingCache[key] = new RoutingCacheEntry(routing, nowMs, senderPos, listenerPos);
        return true;
    }

    private bool IsCacheFresh(RoutingCacheEntry cached, Vector3 senderPos, Vector3 listenerPos, ulong nowMs)
    {
        // The lifetime bound is exclusive. An entry computed at 1000 ms is stale at 1100 ms.
        if (nowMs - cached.ComputedAtMs >= RoutingCacheLifetimeMs)
            return false;
        // Squared distances are compared against the squared threshold, so no square root is
        // needed. The default of 0.5 gives 0.25.
        var moveThresholdSquared = RoutingCacheMoveThreshold * RoutingCacheMoveThreshold;
        if (cached.SenderPos.DistanceSquaredTo(senderPos) > moveThresholdSquared)
            return false;
        if (cached.ListenerPos.DistanceSquaredTo(listenerPos) > moveThresholdSquared)
            return false;
        return true;
    }

    private VoiceRouting ComputeRoutingFresh(Vector3 senderPos, Vector3 listenerPos, float distance)
    {
        // Geometric HRTF approximation: -6 dB per doubling of distance beyond
        // the reference, plus attenuation + low-pass for each wall the
        // straight shot between voice source and listener passes through.
        float gainDb = distance > ReferenceDistance
            ? -20f * MathF.Log10(distance / ReferenceDistance)
            : 0f;
        var (obstructionDb, cutoffHz) = ComputeObstruction(senderPos, listenerPos);
        gainDb -= obstructionDb;
        if (gainDb < MinGainDb)
            gainDb = MinGainDb;
        if (gainDb > 0f)
            gainDb = 0f;
        // Gain is already clamped to [MinGainDb, 0], so the sbyte cast cannot overflow.
        // MathF.Round rounds halves to even, so -12.5 becomes -12. Example: distance 8 with
        // reference 2 gives -20 * log10(4) = -12.04, which becomes -12 dB before any wall loss.
        return new VoiceRouting((sbyte)MathF.Round(gainDb), cutoffHz);
    }

    private (float DbAttenuation, ushort CutoffHz) ComputeObstruction(Vector3 senderPos, Vector3 listenerPos)
    {
        var space = GetViewport()?.World3D?.DirectSpaceState;
        // With no physics space there is no wall attenuation, and the cutoff is 0.
        if (space == null)
            return (0f, 0);
        // Both ends are raised to voice height, so the ray runs mouth to ear, not along the floor.
        var up = new Vector3(0f, VoiceEndpointHeight, 0f);
        var result = VoiceObstructionQuery.Sample(space, senderPos + up, listenerPos + up);
        return (result.DbAttenuation, result.CutoffHz);
    }

    private bool AcceptRate(int peerId)
    {
        var now = Time.GetTicksMsec();
        // This is a fixed one-second window that starts at the first accepted frame. With the
        // default of 65, frames 66 and later in that second are dropped until 1000 ms have passed.
        if (!_rateWindows.TryGetValue(peerId, out var window) || now - window.StartMs >= 1000)
        {
            _rateWindows[peerId] = new RateWindow(now, 1);
            return true;
        }
        if (window.Count >= MaxFramesPerSecondPerPeer)
            return false;
        _rateWindows[peerId] = window with { Count = window.Count + 1 };
        return true;
    }

    private void OnVoiceFrame(VoiceFramePacket packet)
    {
        // The client applies its own payload bound again before buffering.
        if (packet.Payload.Length == 0 || packet.Payload.Length > MaxPayloadBytes)
        {
            RecordDrop(VoiceDropReason.ListenerInvalidPayload);
            return;
        }
        System.Threading.Interlocked.Increment(ref _framesReceived);
        if (!_streams.TryGetValue(packet.SenderPeerId, out var stream))
        {
            // A stream is created on the first frame from a sender. OnPlayersChanged removes it
            // once that sender leaves the player list.
            stream = new RemoteVoiceStream(DropSink);
            _streams[packet.SenderPeerId] = stream;
        }

        var nowMs = Time.GetTicksMsec();
        stream.Enqueue(packet.Sequence, packet.Payload, packet.GainDb, packet.LowPassCutoffHz, nowMs);
        _lastActivityMs[packet.SenderPeerId] = nowMs;
    }

    /// <summary>
    /// Records that the local player just pushed audio to the network, so the
    /// VoiceHUD's speaking-highlight can light up our own row, and keeps the sent level (0..1)
    /// and speech mode for the transmit meter. No-op on the server.
    /// </summary>
    public void MarkLocalSpeaking(float level01 = 1f, VoiceSpeechMode speechMode = VoiceSpeechMode.Normal)
    {
        if (_isServer)
            return;
        var peerId = Services.Runtime.LocalPeerId;
        // Negative local peer ids are skipped.
        if (peerId < 0)
            return;
        _lastActivityMs[peerId] = Time.GetTicksMsec();
        // A non-finite level reads as silence; the rest is held to 0..1.
        _localTransmitLevel01 = float.IsFinite(level01) ? Math.Clamp(level01, 0f, 1f) : 0f;
        _localTransmitMode = speechMode;
    }

    /// <summary>
    /// Compares the direct path and the portal-graph path between two voice endpoints (already
    /// raised by <see cref="VoiceEndpointHeight"/>) as the audio propagation layer sees them, and
    /// selects the one that carries the voice loudest. For debug views only; the relay itself
    /// uses <see cref="VoiceObstructionQuery"/>.
    /// </summary>
    public AudioRouteDebugSample SampleDebugRoute(Vector3 senderEndpoint, Vector3 listenerEndpoint)
    {
        var propagation = Match.AudioPropagation;
        var profile = new AudioRouteProfile(MaxRelayDistance, ReferenceDistance, MinGainDb, HardBlockObstructionDb);
        var options = new AudioOcclusionQueryOptions(
            ObstructionSampleHorizontalRadius,
            ObstructionSampleVerticalRadius,
            PartialOcclusionBlend);

        float directDistance = senderEndpoint.DistanceTo(listenerEndpoint);
        AudioOcclusionDebugSample directSample = propagation.SampleOcclusionDebug(senderEndpoint, listenerEndpoint, options);
        AudioRouteDecision directDecision = AudioRoutingPolicy.Evaluate(directDistance, directSample.Combined, profile);

        // A MaxRelayDistance of zero or less means no range limit for the graph search either.
        float maxRouteDistance = MaxRelayDistance > 0f ? MaxRelayDistance : float.PositiveInfinity;
        bool hasPortalRoute = propagation.TryFindGraphRoute(
            senderEndpoint, listenerEndpoint, options, maxRouteDistance, out AudioAcousticRoute portalRoute);
        AudioRouteDecision portalDecision = hasPortalRoute
            ? AudioRoutingPolicy.Evaluate(portalRoute.Distance, portalRoute.Obstruction, profile)
            : AudioRouteDecision.Block(AudioRouteBlockReason.OutOfRange);

        // The louder relayable candidate wins; on equal gain the direct path is kept.
        AudioRouteDebugKind kind = AudioRouteDebugKind.Blocked;
        float selectedDistance = directDistance;
        AudioRouteDecision selectedDecision = directDecision;
        if (directDecision.CanRelay)
        {
            kind = AudioRouteDebugKind.Direct;
        }

        if (portalDecision.CanRelay && (!directDecision.CanRelay || portalDecision.GainDb > directDecision.GainDb))
        {
            kind = AudioRouteDebugKind.GraphPath;
            selectedDistance = portalRoute.Distance;
            selectedDecision = portalDecision;
        }

        return new AudioRouteDebugSample(
            kind,
            selectedDistance,
            selectedDecision,
            directDistance,
            directSample,
            directDecision,
            propagation.PortalCount,
            propagation.JunctionCount,
            propagation.CreateDebugSnapshot(senderEndpoint, listenerEndpoint),
            hasPortalRoute,
            portalRoute,
            portalDecision);
    }

    /// <summary>
    /// Counters of this side of the match: frames relayed or gated out by range on the server,
    /// frames received and live streams on a client, and drops per stage.
    /// </summary>
    public VoiceDiagnosticsSnapshot CreateDiagnosticsSnapshot()
    {
        return new VoiceDiagnosticsSnapshot(
            HasMatch: true,
            HasServer: _isServer,
            HasClient: !_isServer,
            ServerFramesRelayed: System.Threading.Interlocked.Read(ref _framesRelayed),
            ServerFramesOutOfRange: System.Threading.Interlocked.Read(ref _framesOutOfRange),
            ClientFramesReceived: System.Threading.Interlocked.Read(ref _framesReceived),
            ClientActiveStreams: _streams.Count,
            EncoderDrops: System.Threading.Interlocked.Read(ref _encoderDrops),
            ServerDrops: System.Threading.Interlocked.Read(ref _serverDrops),
            ListenerDrops: System.Threading.Interlocked.Read(ref _listenerDrops),
            LastDropReason: (VoiceDropReason)System.Threading.Volatile.Read(ref _lastDropReason));
    }

    private void RecordDrop(VoiceDropReason reason)
    {
        // The stage is read from the reason's name group: Encoder*, Server*, then Listener*.
        switch (reason)
        {
            case VoiceDropReason.EncoderInputOverflow:
            case VoiceDropReason.EncoderException:
            case VoiceDropReason.EncoderQueueOverflow:
                System.Threading.Interlocked.Increment(ref _encoderDrops);
                break;
            case VoiceDropReason.ServerInvalidPayload:
            case VoiceDropReason.ServerRateLimit:
                System.Threading.Interlocked.Increment(ref _serverDrops);
                break;
            default:
                System.Threading.Interlocked.Increment(ref _listenerDrops);
                break;
        }

        System.Threading.Volatile.Write(ref _lastDropReason, (int)reason);
    }

    /// <summary>
    /// Peers that delivered voice audio recently enough to count as
    /// "currently speaking" for the overhead-mic HUD. The returned list
    /// is a scratch buffer; don't retain it across frames.
    /// </summary>
    public IReadOnlyList<int> GetActiveSpeakerPeerIds()
    {
        // The same list instance is cleared and refilled on every call.
        _activeSpeakerScratch.Clear();
        if (_isServer || _lastActivityMs.Count == 0)
            return _activeSpeakerScratch;
        var now = Time.GetTicksMsec();
        foreach (var (peerId, lastMs) in _lastActivityMs)
        {
            if (now - lastMs < VoiceActivityWindowMs)
                _activeSpeakerScratch.Add(peerId);
        }
        return _activeSpeakerScratch;
    }

    private void OnPeerDisconnected(int peerId)
    {
        _rateWindows.Remove(peerId);
        // Drop any routing-cache entries that reference the disconnecting
        // peer; otherwise a recycled netcode peer id can briefly pick up
        // stale attenuation values before the next real frame recomputes.
        List<(int, int)>? toRemove = null;
        foreach (var key in _routingCache.Keys)
        {
            if (key.Item1 == peerId || key.Item2 == peerId)
            {
                // The removal list is only allocated when a matching key exists.
                toRemove ??= new List<(int, int)>();
                toRemove.Add(key);
            }
        }
        if (toRemove == null)
            return;
        foreach (var key in toRemove)
            _routingCache.Remove(key);
    }

    // Drop state for voice senders that are no longer in the player list.
    // Without this prune, a fresh player reusing a peer id can be born talking
    // into a half-empty stream buffer when their predecessor disconnected
    // mid-utterance. Driven by MatchPlayers.Changed.
    private void OnPlayersChanged()
    {
        if (_players == null)
            return;
        if (_streams.Count == 0 && _lastActivityMs.Count == 0)
            return;
        List<int>? toRemove = null;
        foreach (var peerId in _streams.Keys)
        {
            if (_players.Find(peerId) == null)
            {
                toRemove ??= new List<int>();
                toRemove.Add(peerId);
            }
        }
        foreach (var peerId in _lastActivityMs.Keys)
        {
            if (_players.Find(peerId) == null)
            {
                toRemove ??= new List<int>();
                // A peer can be in both dictionaries, so the list is de-duplicated before removal.
                if (!toRemove.Contains(peerId))
                    toRemove.Add(peerId);
            }
        }
        if (toRemove == null)
            return;
        foreach (var peerId in toRemove)
        {
            _streams.Remove(peerId);
            _lastActivityMs.Remove(peerId);
        }
    }
}
