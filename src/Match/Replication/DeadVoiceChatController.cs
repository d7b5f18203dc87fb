/*
 * Runs voice chat among dead players on a client. Each frame, while the local player is dead, it
 * captures microphone audio and sends encoded frames to the server, and it plays other dead
 * players' streams through one generator-backed audio player per peer. _Process gates both halves
 * on IsLocalDead; while the local player is alive it stops capture and frees every playback node.
 * Nothing is captured or played until Initialize supplies a match. If creating or starting capture
 * fails, a flag turns capture off for the rest of the node's life.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Game.Voice;
using ButlersMansion.Game.Voice.Capture;
using ButlersMansion.Game.Voice.Playback;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using ButlersMansion.Match.Players;
using Godot;

namespace ButlersMansion.Match.Replication;

public partial class DeadVoiceChatController : Node
{
    [Export] public string PushToTalkAction { get; set; } = "player_push_to_talk";
    [Export] public float PlaybackBufferSeconds { get; set; } = 0.5f;
    [Export] public string VoiceBusName { get; set; } = "Master";
    [Export] public VoiceCaptureBackend CaptureBackend { get; set; } = VoiceCaptureBackend.Godot;
    [Export] public string GodotCaptureBusName { get; set; } = "VoiceCapture";
    [Export] public float GodotCaptureBufferSeconds { get; set; } = 0.25f;
    /// <summary>
    /// Caps the frames dequeued per _Process call; later frames are left for the following call.
    /// </summary>
    [Export] public int MaxOutgoingFramesPerProcess { get; set; } = 5;

    /// <summary>
    /// Keyed by peer id. Entries for peers that are no longer dead, other than the local peer, are
    /// freed by ProcessDeadPlayback.
    /// </summary>
    private readonly Dictionary<int, DeadPeerPlayback> _playbacks = new();
    private Match? _match;
    private VoiceReplication? _voiceReplication;
    private MatchPlayers? _players;
    private INetTransport? _transport;
    private IMatchClientRuntime? _clientRuntime;
    private IVoiceCapture? _capture;
    /// <summary>
    /// Set when capture creation or start fails and never cleared, so capture is not retried.
    /// </summary>
    private bool _captureUnavailable;

    public void Initialize(Match match)
    {
        _match = match;
        _voiceReplication = match.Voice;
        _players = match.Players;
        _transport = match.Services.Transport;
        _clientRuntime = match.Services.ClientRuntime;
    }

    public override void _ExitTree()
    {
        // Capture is stopped before it is disposed, and then playback nodes are queued for
        // freeing.
        StopCapture();
        _capture?.Dispose();
        _capture = null;
        ClearPlaybacks();
    }

    public override void _Process(double delta)
    {
        // Also true before Initialize, because IsLocalDead returns false while the match
        // references are null.
        if (!IsLocalDead())
        {
            StopCapture();
            ClearPlaybacks();
            return;
        }

        ProcessLocalDeadCapture(delta);
        ProcessDeadPlayback();
    }

    private void ProcessLocalDeadCapture(double delta)
    {
        if (_captureUnavailable || _transport == null || _voiceReplication == null || _clientRuntime == null)
            return;

        if (_capture == null)
        {
            TryCreateCapture();
            if (_capture == null)
                return;
        }

        bool shouldCapture = VoiceTransmissionPolicy.ShouldCapture(
            canTransmit: true,
            consoleOpen: _clientRuntime.IsConsoleOverlayOpen || _clientRuntime.IsChatTyping,
            pushToTalkPressed: Input.IsActionPressed(PushToTalkAction),
            mode: _clientRuntime.Voice.TransmissionMode);

        // Starting is attempted only when capture is wanted and not already running. A failed
        // start disables dead voice capture permanently.
        if (shouldCapture && !_capture.IsRecording && !_capture.TryStart(out string? captureError))
        {
            _captureUnavailable = true;
            Core.Logging.Log.Warn("Voice", $"Failed to start dead voice capture: {captureError}");
            return;
        }

        if (_capture.IsRecording)
            _capture.Process(delta);

        // Draining runs before any stop, so frames already encoded are still sent in the call that
        // releases push-to-talk.
        DrainOutgoingFrames();
        if (!shouldCapture)
            StopCapture();
    }

    private void DrainOutgoingFrames()
    {
        if (_capture == null || _transport == null || _voiceReplication == null)
            return;
        // Only a connected client that is not the server sends frames.
        if (!_transport.IsActive || _transport.IsServer)
            return;

        int sentFrames = 0;
        float loudestSentFrame = 0f;
        while (sentFrames < MaxOutgoingFramesPerProcess && _capture.TryDequeueFrame(out EncodedVoiceFrame frame))
        {
            uint sequence = _voiceReplication.AllocateLocalOutgoingSequence();
            var packet = new VoiceFrameRequestPacket
            {
                Sequence = sequence,
                Payload = frame.Payload,
                TransmitLevel = VoiceLevelCodec.ToByte(frame.Level01),
            };

            // On a failed send the loop ends. The dequeued frame is not re-queued, and its
            // sequence number is already allocated.
            if (!_transport.TrySendPacketToServer(packet).Succeeded)
            {
                break;
            }

            // Only frames that were actually sent count. For example, sent levels 0.2, 0.7 and 0.4
            // mark the local player speaking at 0.7.
            loudestSentFrame = Mathf.Max(loudestSentFrame, frame.Level01);
            sentFrames++;
        }

        if (sentFrames > 0)
            _voiceReplication.MarkLocalSpeaking(loudestSentFrame, VoiceSpeechMode.Normal);
    }

    private void ProcessDeadPlayback()
    {
        if (_players == null || _voiceReplication == null)
            return;

        // Falls back to -1 when there is no match, so the local-peer skip excludes no real peer.
        int localPeerId = _match?.Services.Runtime.LocalPeerId ?? -1;
        var expectedPeers = new HashSet<int>();
        foreach (MatchPlayer player in _players.DeadPlayers)
        {
            if (player.PeerId == localPeerId)
                continue;

            expectedPeers.Add(player.PeerId);
            ProcessDeadPeerPlayback(player.PeerId);
        }

        // Stale ids are copied out first because removing from the dictionary while enumerating
        // its keys would throw.
        List<int>? stalePeers = null;
        foreach (int peerId in _playbacks.Keys)
        {
            if (expectedPeers.Contains(peerId))
                continue;

            stalePeers ??= new List<int>();
            stalePeers.Add(peerId);
        }

        if (stalePeers == null)
            return;

        foreach (int peerId in stalePeers)
        {
            DeadPeerPlayback playback = _playbacks[peerId];
            // QueueFree defers deletion of the node, but the map entry is removed at once, so a
            // later call creates a fresh player.
            playback.Player.QueueFree();
            _playbacks.Remove(peerId);
        }
    }

    /// <summary>
    /// Moves samples from the peer's replicated stream into its generator. Peers without a stream
    /// get no player created.
    /// </summary>
    private void ProcessDeadPeerPlayback(int peerId)
    {
        if (_voiceReplication == null)
            return;

        RemoteVoiceStream? stream = _voiceReplication.TryGetStream(peerId);
        if (stream == null)
            return;

        DeadPeerPlayback playback = GetPlayback(peerId);
        // At most as many samples as the generator has room for are pushed, and pushing stops
        // early once the stream runs dry. Each mono sample is duplicated into both stereo
        // channels.
        int frames = playback.Playback.GetFramesAvailable();
        for (int i = 0; i < frames; i++)
        {
            if (!stream.TryReadSample(out float sample))
                break;
            if (!playback.Playback.PushFrame(new Vector2(sample, sample)))
                break;
        }
    }

    /// <summary>
    /// Creates the per-peer player lazily and caches it, so each peer gets one node per dead
    /// period.
    /// </summary>
    private DeadPeerPlayback GetPlayback(int peerId)
    {
        if (_playbacks.TryGetValue(peerId, out DeadPeerPlayback? existing))
            return existing;

        var player = new AudioStreamPlayer
        {
            Name = $"DeadVoice_{peerId}",
            Bus = ResolveAudioBus(VoiceBusName),
            Stream = new AudioStreamGenerator
            {
                MixRate = VoiceConstants.SampleRate,
                BufferLength = PlaybackBufferSeconds,
            },
        };
        AddChild(player);
        // The player must be playing before GetStreamPlayback returns a generator playback to push
        // samples into.
        player.Play();

        object? rawPlayback = player.GetStreamPlayback();
        if (rawPlayback is not AudioStreamGeneratorPlayback generatorPlayback)
            throw new InvalidOperationException("Dead voice playback did not create a generator playback.");

        var playbackState = new DeadPeerPlayback(player, generatorPlayback);
        _playbacks[peerId] = playbackState;
        return playbackState;
    }

    private void TryCreateCapture()
    {
        try
        {
            // The replication's drop sink is passed on, so capture can report dropped audio to it.
            _capture = VoiceCaptureFactory.Create(
                CaptureBackend,
                this,
                GodotCaptureBusName,
                GodotCaptureBufferSeconds,
                _voiceReplication?.DropSink);
            Core.Logging.Log.Info("Voice", $"Using {_capture.BackendName} microphone capture for dead voice");
        }
        catch (Exception ex)
        {
            _captureUnavailable = true;
            Core.Logging.Log.Warn("Voice", $"Dead voice microphone capture unavailable: {ex.Message}");
        }
    }

    private void StopCapture()
    {
        if (_capture?.IsRecording == true)
            _capture.Stop();
    }

    private void ClearPlaybacks()
    {
        foreach (DeadPeerPlayback playback in _playbacks.Values)
        {
            playback.Player.QueueFree();
        }

        _playbacks.Clear();
    }

    private bool IsLocalDead()
    {
        if (_players == null || _match == null)
            return false;

        MatchPlayer? player = _players.Find(_match.Services.Runtime.LocalPeerId);
        return player != null && !player.IsAlive;
    }

    /// <summary>
    /// Falls back to Master when the name is blank or no such bus exists. For example, a bus name
    /// missing from the layout resolves to "Master".
    /// </summary>
    private static string ResolveAudioBus(string requestedBus)
    {
        if (!string.IsNullOrWhiteSpace(requestedBus)
            && AudioServer.GetBusIndex(requestedBus) >= 0)
        {
            return requestedBus;
        }

        return "Master";
    }

    /// <summary>
    /// Pairs each node with its generator playback so cleanup can free the node and filling can
    /// push samples.
    /// </summary>
    private sealed class DeadPeerPlayback
    {
        public DeadPeerPlayback(AudioStreamPlayer player, AudioStreamGeneratorPlayback playback)
        {
            Player = player;
            Playback = playback;
        }

        public AudioStreamPlayer Player { get; }
        public AudioStreamGeneratorPlayback Playback { get; }
    }
}
