/*
 * Records the microphone through Godot's audio server and feeds it to a voice encoder. The
 * constructor sets up a muted bus with a capture effect and a microphone player routed to it.
 * TryStart clears stale data and starts the player. The owner must then call Process regularly,
 * which drains the capture buffer, averages stereo to mono, downsamples to the voice rate and
 * pushes the samples to the encoder, whose packets come back through TryDequeueFrame.
 */
using System;
using ButlersMansion.Game.Voice.Encoding;
using Godot;

namespace ButlersMansion.Game.Voice.Capture.Providers.Godot;

public sealed class GodotVoiceCapture : IVoiceCapture
{
    /// <summary>
    /// Caps how many captured frames one Process call reads; the rest stay in the capture buffer
    /// for the next call.
    /// </summary>
    private const int MaxInputFramesPerProcess = 4096;

    private readonly Node _owner;
    private readonly AudioStreamPlayer _microphonePlayer;
    private readonly AudioEffectCapture _captureEffect;
    private readonly string _captureBusName;
    private readonly double _sourceRate;
    private readonly double _outputPerInputFrame;
    private readonly VoiceFrameEncoder _encoder;

    private bool _recording;
    private double _resamplePhase;
    private float _resampleSum;
    private int _resampleCount;

    public GodotVoiceCapture(
        Node owner,
        string captureBusName = "VoiceCapture",
        float captureBufferSeconds = 0.25f,
        Action<VoiceDropReason>? dropSink = null)
    {
        _owner = owner;
        _encoder = new VoiceFrameEncoder(dropSink);

        _captureBusName = string.IsNullOrWhiteSpace(captureBusName)
            ? "VoiceCapture"
            : captureBusName;

        // Taking the larger rate keeps the ratio at or below 1, so each input frame yields at most
        // one output sample.
        _sourceRate = Math.Max(AudioServer.GetMixRate(), VoiceConstants.SampleRate);
        // For example, a voice rate one third of the mix rate gives about 0.333 output samples per
        // input frame.
        _outputPerInputFrame = VoiceConstants.SampleRate / _sourceRate;

        _captureEffect = EnsureCaptureBus(_captureBusName, captureBufferSeconds);

        _microphonePlayer = new AudioStreamPlayer
        {
            Name = nameof(GodotVoiceCapture),
            Stream = new AudioStreamMicrophone(),
            Bus = _captureBusName,
        };

        _owner.AddChild(_microphonePlayer);
    }

    public string BackendName => "Godot";

    public bool IsRecording => _recording;

    public bool TryStart(out string? error)
    {
        error = null;

        if (_recording)
            return true;

        try
        {
            // Discards audio captured while stopped and any half-built frame, so the first packet
            // starts fresh.
            ResetBuffers();
            _microphonePlayer.Play();
            _recording = true;
            return true;
        }
        catch (Exception exception)
        {
            _recording = false;
            error = exception.Message;
            return false;
        }
    }

    public void Stop()
    {
        _recording = false;

        if (GodotObject.IsInstanceValid(_microphonePlayer))
            _microphonePlayer.Stop();

        ResetBuffers();
    }

    public void Process(double delta)
    {
        if (!_recording)
            return;

        var available = _captureEffect.GetFramesAvailable();
        if (available <= 0)
            return;

        var count = Math.Min(available, MaxInputFramesPerProcess);
        var frames = _captureEffect.GetBuffer(count);

        for (var i = 0; i < frames.Length; i++)
        {
            var frame = frames[i];
            // Stereo is averaged to mono: left 0.4 and right 0.2 give 0.3.
            var mono = (frame.X + frame.Y) * 0.5f;
            PushResampled(mono);
        }
    }

    public bool TryDequeueFrame(out EncodedVoiceFrame frame)
        => _encoder.TryDequeueFrame(out frame);

    public void Dispose()
    {
        Stop();

        if (GodotObject.IsInstanceValid(_microphonePlayer))
            _microphonePlayer.QueueFree();
    }

    /// <summary>
    /// Downsamples by averaging all inputs in each output period. With a ratio of 1/3 the phase
    /// reaches 1 on the third input and the mean of those three is sent. The phase keeps its
    /// fractional remainder, so non-integer ratios stay in step over time.
    /// </summary>
    private void PushResampled(float monoSample)
    {
        _resampleSum += monoSample;
        _resampleCount++;
        _resamplePhase += _outputPerInputFrame;

        while (_resamplePhase >= 1.0)
        {
            var sample = _resampleCount > 0
                ? _resampleSum / _resampleCount
                : monoSample;

            _encoder.PushMonoFloat(sample);

            _resamplePhase -= 1.0;
            _resampleSum = 0.0f;
            _resampleCount = 0;
        }
    }

    private void ResetBuffers()
    {
        _captureEffect.ClearBuffer();
        _encoder.Reset();
        _resamplePhase = 0.0;
        _resampleSum = 0.0f;
        _resampleCount = 0;
    }

    /// <summary>
    /// Finds the named bus or appends it routed to Master, then forces it muted. It returns the
    /// bus's first capture effect with the requested buffer length, inserting a new one at slot 0
    /// when none exists.
    /// </summary>
    private static AudioEffectCapture EnsureCaptureBus(string busName, float captureBufferSeconds)
    {
        var busIndex = AudioServer.GetBusIndex(busName);

        if (busIndex < 0)
        {
            // AddBus at the current count appends the bus at the end, so its index is the count
            // minus one.
            AudioServer.AddBus(AudioServer.GetBusCount());
            busIndex = AudioServer.GetBusCount() - 1;
            AudioServer.SetBusName(busIndex, busName);
            AudioServer.SetBusSend(busIndex, "Master");
        }

        // Existing inputs can have stale mute state, and the capture bus must
        // never be heard by the local player. Otherwise speaker -> microphone
        // feedback creates a Godot audio loop that gets worse at higher rates.
        AudioServer.SetBusMute(busIndex, true);

        for (var i = 0; i < AudioServer.GetBusEffectCount(busIndex); i++)
        {
            if (AudioServer.GetBusEffect(busIndex, i) is AudioEffectCapture existingCapture)
            {
                // An existing capture is reused and cleared rather than a second one being stacked
                // on the bus.
                existingCapture.BufferLength = captureBufferSeconds;
                existingCapture.ClearBuffer();
                return existingCapture;
            }
        }

        var captureEffect = new AudioEffectCapture
        {
            BufferLength = captureBufferSeconds,
        };

        AudioServer.AddBusEffect(busIndex, captureEffect, 0);
        return captureEffect;
    }
}
