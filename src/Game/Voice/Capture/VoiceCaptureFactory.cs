using ButlersMansion.Game.Voice.Capture.Providers.Godot;
using ButlersMansion.Game.Voice.Capture.Providers.NAudio;
using System;
using Godot;

namespace ButlersMansion.Game.Voice.Capture;

public static class VoiceCaptureFactory
{
    /// <summary>
    /// The optional drop sink is handed to the capture's encoder, which reports every dropped
    /// input sample run, frame or queued packet to it.
    /// </summary>
    public static IVoiceCapture Create(
        VoiceCaptureBackend backend,
        Node owner,
        string godotCaptureBusName,
        float godotCaptureBufferSeconds,
        Action<VoiceDropReason>? dropSink = null)
    {
        // Any backend other than NAudio, including unknown values, falls back to Godot capture;
        // the Godot-only arguments are ignored for NAudio.
        return backend switch
        {
            VoiceCaptureBackend.NAudio =>
                new NAudioVoiceCapture(dropSink: dropSink),
            _ =>
                new GodotVoiceCapture(owner, godotCaptureBusName, godotCaptureBufferSeconds, dropSink),
        };
    }
}
