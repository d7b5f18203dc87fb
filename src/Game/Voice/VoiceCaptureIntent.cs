/*
 * Bundles whether voice should be captured with the speech mode to use.
 */
namespace ButlersMansion.Game.Voice;

public readonly record struct VoiceCaptureIntent(bool ShouldCapture, VoiceSpeechMode SpeechMode)
{
    /// <summary>
    /// No capture still reports Normal mode.
    /// </summary>
    public static VoiceCaptureIntent None => new(ShouldCapture: false, SpeechMode: VoiceSpeechMode.Normal);

    public static VoiceCaptureIntent Capture(VoiceSpeechMode mode) => new(ShouldCapture: true, SpeechMode: mode);
}
