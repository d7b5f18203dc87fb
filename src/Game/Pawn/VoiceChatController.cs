using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Voice;
using ButlersMansion.Game.Voice.Capture;
using ButlersMansion.Game.Voice.Playback;
using ButlersMansion.Match;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Replication;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Game.Pawn;

/// <summary>Owns microphone capture for the local pawn and positional playback for remote pawns.</summary>
public partial class VoiceChatController : AudioStreamPlayer3D
{
    [Export] public string PushToTalkAction { get; set; } = "player_push_to_talk";

    /// <summary>Held to whisper; whispering captures whether or not push-to-talk is held.</summary>
    [Export] public string WhisperAction { get; set; } = "player_whisper";

    /// <summary>Playback buffer in seconds. A large buffer mostly means extra voice latency.</summary>
    [Export] public float PlaybackBufferSeconds { get; set; } = 0.5f;
    [Export] public string VoiceBusName { get; set; } = "Master";
    [Export] public VoiceCaptureBackend CaptureBackend { get; set; } = VoiceCaptureBackend.Godot;
    [Export] public string GodotCaptureBusName { get; set; } = "VoiceCapture";
    [Export] public float GodotCaptureBufferSeconds { get; set; } = 0.25f;

    /// <summary>A frame is 20 ms, so this bounds the burst size after a capture stall.</summary>
    [Export] public int MaxOutgoingFramesPerProcess { get; set; } = 5;

    private PlayerPawn _pawn;
    private VoiceReplication _voiceReplication;
    private MatchPlayers _players;
    private INetTransport _transport;
    private IMatchClientRuntime _clientRuntime;
    private IVoiceCapture _capture;
    private AudioStreamGeneratorPlayback _playback;
    private bool _captureUnavailable;
    private VoiceSpeechMode _speechMode = VoiceSpeechMode.Normal;

    /// <summary>
    /// True while the local player's capture intent is a whisper (alive, not typing in the
    /// console, whisper held). Always false on remote pawns.
    /// </summary>
    public bool WhisperIntentActive { get; private set; }

    /// <summary>Wires this node to its pawn and shared services. Call once after it enters the scene tree.</summary>
    public void Initialize(
        PlayerPawn pawn,
        VoiceReplication voiceReplication,
        MatchPlayers players,
        INetTransport transport,
        IMatchClientRuntime clientRuntime)
    {
        _pawn = pawn;
        _voiceReplication = voiceReplication;
        _players = players;
        _transport = transport;
        _clientRuntime = clientRuntime;

        // A pawn either captures or plays back, never both; the local player never hears their own
        // voice.
        if (_pawn.IsLocalAuthority)
        {
            TryCreateCapture();
            return;
        }

        SetupPlayback();
    }

    /// <summary>Releases the capture device and stops playback.</summary>
    public void Shutdown()
    {
        _capture?.Dispose();
        _capture = null;
        Stop();
    }

    /// <summary>
    /// Advances capture and packet transmission for the local pawn. Driven explicitly by the owning pawn so
    /// voice ticks on the pawn's schedule rather than an independent node's <c>_Process</c>.
    /// </summary>
    public void ProcessVoice(double delta)
    {
        if (_pawn.IsLocalAuthority)
        {
            ProcessLocalCapture(delta);
            return;
        }

        ProcessRemotePlayback();
    }

    private void SetupPlayback()
    {
        // Attenuation is disabled, so remote voices play at full volume at any distance.
        AttenuationModel = AttenuationModelEnum.Disabled;

        // No distance cap.
        MaxDistance = 0;
        Bus = ResolveAudioBus(VoiceBusName);

        // A 16 kHz generator avoids Godot resampling decompressed Opus output every playback burst.
        Stream = new AudioStreamGenerator
        {
            MixRate = VoiceConstants.SampleRate,
            BufferLength = PlaybackBufferSeconds
        };
        Play();
        // The playback handle exists only after Play, so this must follow it.
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    private void TryCreateCapture()
    {
        try
        {
            _capture = VoiceCaptureFactory.Create(
                CaptureBackend,
                this,
                GodotCaptureBusName,
                GodotCaptureBufferSeconds);
            Log.Info("Voice", $"Using {_capture.BackendName} microphone capture");
        }
        catch (System.Exception exception)
        {
            // A throwing factory latches capture off; ProcessLocalCapture then returns early on
            // every tick.
            _captureUnavailable = true;
            Log.Warn("Voice", $"Microphone capture unavailable: {exception.Message}");
        }
    }

    private void ProcessLocalCapture(double delta)
    {
        if (_captureUnavailable)
            return;

        // Reached only when the first attempt returned null without throwing; each tick retries
        // until a device appears.
        if (_capture is null)
        {
            TryCreateCapture();
            if (_capture is null)
                return;
        }

        MatchPlayer player = _players.Find(_pawn.OwnerPeerId);
        // A player the list can't find counts as alive, so voice works before the roster has this
        // peer.
        bool alive = player?.IsAlive != false;
        bool blocked = _clientRuntime.IsConsoleOverlayOpen;
        VoiceCaptureIntent intent = VoiceTransmissionPolicy.ResolveIntent(
            alive,
            blocked,
            Input.IsActionPressed(PushToTalkAction),
            Input.IsActionPressed(WhisperAction),
            _clientRuntime.Voice.TransmissionMode);
        bool pressed = intent.ShouldCapture;
        WhisperIntentActive = pressed && intent.SpeechMode == VoiceSpeechMode.Whisper;
        if (pressed)
            _speechMode = intent.SpeechMode;

        // Start only when a press is needed. Any backend must never run continuously while idle — keeping the
        // microphone open costs power and, on desktop audio stacks, counts as an observable microphone session.
        if (pressed && !_capture.IsRecording &&
            !_capture.TryStart(out string error))
        {
            // A failed start latches capture off for the rest of this controller's life; later
            // presses never retry.
            _captureUnavailable = true;
            Log.Warn("Voice", $"Failed to start microphone capture: {error}");
            return;
        }

        // Drain queued frames even after release so the final encoder frame reaches remotes.
        if (_capture.IsRecording)
            _capture.Process(delta);

        DrainOutgoingFrames();

        // Stopping after the drain lets the final frames from this tick go out before the device
        // closes.
        if (!pressed && _capture.IsRecording)
            _capture.Stop();
    }

    private void DrainOutgoingFrames()
    {
        // A host that is also the server has no server to send to, so frames stay queued.
        if (_capture is null || !_transport.IsActive || _transport.IsServer)
            return;

        int sent = 0;
        float loudestSentFrame = 0f;
        // At 20 ms per frame the default cap of 5 sends at most 100 ms of audio per tick; leftover
        // frames wait for the next call.
        while (sent < MaxOutgoingFramesPerProcess &&
               _capture.TryDequeueFrame(out EncodedVoiceFrame frame))
        {
            var result = _transport.TrySendPacketToServer(new VoiceFrameRequestPacket
            {
                Sequence = _voiceReplication?.AllocateLocalOutgoingSequence() ?? frame.Sequence,
                Payload = frame.Payload,
                TransmitLevel = VoiceLevelCodec.ToByte(frame.Level01)
            });
            // A failed send stops the burst and loses that frame; the rest stay queued.
            if (!result.Succeeded)
                break;

            loudestSentFrame = Mathf.Max(loudestSentFrame, frame.Level01);
            sent++;
        }

        if (sent > 0)
            _voiceReplication?.MarkLocalSpeaking(loudestSentFrame, _speechMode);
    }

    private void ProcessRemotePlayback()
    {
        if (_voiceReplication is null || _playback is null)
            return;

        RemoteVoiceStream stream = _voiceReplication.TryGetStream(_pawn.OwnerPeerId);
        if (stream is null)
            return;

        // Reading no more than the generator has room for keeps unplayed samples in the remote
        // stream instead of dropping them.
        int available = _playback.GetFramesAvailable();
        for (int i = 0; i < available && stream.TryReadSample(out float sample); i++)
        {
            // Mono voice is written to both stereo channels.
            if (!_playback.PushFrame(new Vector2(sample, sample)))
                break;
        }
    }

    private static string ResolveAudioBus(string requestedBus)
    {
        if (!string.IsNullOrWhiteSpace(requestedBus) &&
            AudioServer.GetBusIndex(requestedBus) >= 0)
        {
            return requestedBus;
        }

        // Master always exists; do not let an optional voice bus silently disable world playback.
        return "Master";
    }
}
