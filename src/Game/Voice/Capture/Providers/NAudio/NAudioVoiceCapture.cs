/*
 * Records from the numbered input device through NAudio on Windows and feeds raw 16-bit PCM to a
 * voice encoder. TryStart replaces any previous device with a fresh one at the voice sample rate
 * and channel count. Its callbacks push bytes straight to the encoder, so Process has nothing to
 * do. Stop tears the device down and empties the encoder's buffers.
 */
using System;
using ButlersMansion.Game.Voice.Encoding;
using NAudio.Wave;

namespace ButlersMansion.Game.Voice.Capture.Providers.NAudio;

public sealed class NAudioVoiceCapture : IVoiceCapture
{
    private readonly int _deviceNumber;
    private readonly VoiceFrameEncoder _encoder;

    private WaveInEvent? _waveIn;
    /// <summary>
    /// Volatile because the data callback reads it on NAudio's capture thread while TryStart and
    /// Stop write it on the caller's thread.
    /// </summary>
    private volatile bool _recording;

    public NAudioVoiceCapture(int deviceNumber = -1, Action<VoiceDropReason>? dropSink = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("NAudio microphone capture is currently available only on Windows.");

        _deviceNumber = deviceNumber;
        _encoder = new VoiceFrameEncoder(dropSink);
    }

    public string BackendName => "NAudio";
    public bool IsRecording => _recording;

    public bool TryStart(out string? error)
    {
        error = null;

        if (_recording)
            return true;

        try
        {
            StopWaveIn();

            _encoder.Reset();

            _waveIn = new WaveInEvent
            {
                DeviceNumber = _deviceNumber,
                WaveFormat = new WaveFormat(
                    VoiceConstants.SampleRate,
                    VoiceConstants.Channels),
                BufferMilliseconds = 20,
                NumberOfBuffers = 3,
            };

            _waveIn.DataAvailable += OnDataAvailable;
            // Set before StartRecording so the first delivered buffer is not discarded by the
            // check in OnDataAvailable.
            _recording = true;
            _waveIn.StartRecording();

            return true;
        }
        catch (Exception exception)
        {
            _recording = false;
            StopWaveIn();
            error = exception.Message;
            return false;
        }
    }

    public void Stop()
    {
        _recording = false;
        StopWaveIn();
        // Clear keeps the Opus encoder state, unlike the Reset done on start, but empties pending
        // samples and queued packets.
        _encoder.Clear();
    }

    public void Process(double delta)
    {
    }

    public bool TryDequeueFrame(out EncodedVoiceFrame frame)
        => _encoder.TryDequeueFrame(out frame);

    public void Dispose()
    {
        Stop();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (!_recording)
            return;

        _encoder.PushPcm16Bytes(e.Buffer.AsSpan(0, e.BytesRecorded));
    }

    private void StopWaveIn()
    {
        var waveIn = _waveIn;
        if (waveIn is null)
            return;

        // Unsubscribing first keeps late callbacks from pushing into the encoder while the device
        // shuts down. Stop errors are ignored so disposal still happens.
        waveIn.DataAvailable -= OnDataAvailable;

        try
        {
            waveIn.StopRecording();
        }
        catch
        {
        }

        waveIn.Dispose();
        _waveIn = null;
    }
}
