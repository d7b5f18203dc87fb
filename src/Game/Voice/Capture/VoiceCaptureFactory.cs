using ButlersMansion.Game.Voice.Capture.Providers.Godot;
using ButlersMansion.Game.Voice.Capture.Providers.NAudio;
using Godot;

namespace ButlersMansion.Game.Voice.Capture;

public static class VoiceCaptureFactory
{
    public static IVoiceCapture Create(
        VoiceCaptureBackend backend,
        Node owner,
        string godotCaptureBusName,
        float godotCaptureBufferSeconds)
    {
        // Any backend other than NAudio, including unknown values, falls back to Godot capture;
        // the Godot-only arguments are ignored for NAudio.
        return backend switch
        {
            VoiceCaptureBackend.NAudio =>
                new NAudioVoiceCapture(),
            _ =>
                new GodotVoiceCapture(owner, godotCaptureBusName, godotCaptureBufferSeconds),
        };
    }
}
