using System;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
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
    [Export] public int MaxPayloadBytes { get; set; } = 1_275;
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

    private readonly Dictionary<int, RateWindow> _rateWindows = new();
    private readonly Dictionary<int, RemoteVoiceStream> _streams = new();
    private readonly Dictionary<(int, int), RoutingCacheEntry> _routingCache = new();
    private readonly Dictionary<int, ulong> _lastActivityMs = new();
    private readonly List<int> _activeSpeakerScratch = new();
    private MatchPlayers? _players;
    private uint _nextLocalOutgoingSequence;
    private bool _isServer;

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
        foreach (var targetPeerId in Services.Transport.ConnectedPeerIds)
        {
            if (targetPeerId == peerId)
                continue;
            if (!TryComputeRouting(peerId, targetPeerId, nowMs, out var routing))
                continue;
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
        if (!sender.IsAlive)
            return false;
        if (packet.Payload.Length == 0 || packet.Payload.Length > MaxPayloadBytes)
        {
            Log.Warn("Voice", $"Ignoring invalid voice payload from peer {peerId}: {packet.Payload.Length} bytes");
            return false;
        }
        // Rate is checked last, so frames rejected for an unknown or dead sender or a bad payload
        // never use up the sender's per-second budget.
        return AcceptRate(peerId);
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
        var move = RoutingCacheMoveThreshold * RoutingCacheMoveThreshold;
        if (cached.SenderPos.DistanceSquaredTo(senderPos) > move)
            return false;
        if (cached.ListenerPos.DistanceSquaredTo(listenerPos) > move)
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
        var result = VoiceObstructionQuery.Sample(space, senderPos, listenerPos);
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
            return;
        if (!_streams.TryGetValue(packet.SenderPeerId, out var stream))
        {
            // A stream is created on the first frame from a sender. OnPlayersChanged removes it
            // once that sender leaves the player list.
            stream = new RemoteVoiceStream();
            _streams[packet.SenderPeerId] = stream;
        }

        var nowMs = Time.GetTicksMsec();
        stream.Enqueue(packet.Sequence, packet.Payload, packet.GainDb, packet.LowPassCutoffHz, nowMs);
        _lastActivityMs[packet.SenderPeerId] = nowMs;
    }

    /// <summary>
    /// Records that the local player just pushed audio to the network, so the
    /// VoiceHUD's speaking-highlight can light up our own row. No-op on the server.
    /// </summary>
    public void MarkLocalSpeaking()
    {
        if (_isServer)
            return;
        var peerId = Services.Runtime.LocalPeerId;
        // Negative local peer ids are skipped.
        if (peerId < 0)
            return;
        _lastActivityMs[peerId] = Time.GetTicksMsec();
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
