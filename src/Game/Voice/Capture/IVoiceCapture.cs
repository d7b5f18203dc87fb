using System;

namespace ButlersMansion.Game.Voice.Capture;

public enum VoiceCaptureBackend
{
    /// <summary>
    /// Names the capture implementation that is selected at startup.
    /// </summary>
    Godot,
    NAudio
}

public interface IVoiceCapture : IDisposable
{
    string BackendName { get; }
    bool IsRecording { get; }

    /// <summary>
    /// Starts exactly one microphone capture device for the configured voice client instance.
    /// Returns false with a human-readable error if no eligible input device can be opened.
    /// </summary>
    bool TryStart(out string error);

    /// <summary>
    /// Process is called every frame to pump capture; frames are then drained with TryDequeueFrame
    /// until it returns false.
    /// </summary>
    void Stop();
    void Process(double delta);
    bool TryDequeueFrame(out EncodedVoiceFrame frame);
}
