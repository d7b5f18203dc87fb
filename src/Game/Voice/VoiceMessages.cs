/*
 * Small helpers for voice messages on the wire. They encode a 0–1 level as a byte, check that an
 * Opus packet decodes to one 16 kHz frame of the expected length, and map unknown speech-mode
 * bytes to Normal. They also decide whether and how to capture from transmit permission, console
 * state, pressed keys and transmission mode.
 */
using MessagePack;
using ButlersMansion.Core.Settings;

namespace ButlersMansion.Game.Voice;

public static class VoiceLevelCodec
{
    public static byte ToByte(float level01)
    {
        if (!float.IsFinite(level01))
        {
            return 0;
        }
        // Non-finite input gives 0; otherwise the value is scaled to 0..255, rounded and clamped,
        // e.g. 0.5 gives 127.5 and rounds to 128 (midpoint to even), 1.3 gives 255 and -0.2 gives
        // 0.
        return (byte)Math.Clamp(MathF.Round(level01 * byte.MaxValue), 0, byte.MaxValue);
    }

    public static float ToFloat(byte level)
    {
        // Inverse scaling, so 128 gives about 0.502; a round trip keeps only steps of 1/255.
        return level / (float)byte.MaxValue;
    }
}

public static class VoiceOpusPayload
{
    private const int ExpectedSampleRate = 16000;
    private const int MaxOpusPayloadBytes = 1275;
    private const int MaxFrameSamples = 320;

    public static bool IsValidFrame(ReadOnlySpan<byte> payload, out int sampleCount)
    {
        sampleCount = 0;
        // Length limits are checked before any decoding; if the decoder throws, the frame is
        // invalid and sampleCount stays 0.
        if (payload.Length <= 0 || payload.Length > MaxOpusPayloadBytes)
        {
            return false;
        }

        try
        {
            sampleCount = Concentus.Structs.OpusPacketInfo.GetNumSamples(
                payload,
                ExpectedSampleRate);
        }
        catch
        {
            return false;
        }

        // Voice uses 20 ms frames at 16 kHz.
        return sampleCount == MaxFrameSamples;
    }
}

public static class VoiceSpeechModeCodec
{
    public static VoiceSpeechMode Normalize(byte wireValue)
    {
        // Casting any byte to the enum succeeds, so values other than Normal and Whisper are
        // mapped to Normal.
        var mode = (VoiceSpeechMode)wireValue;
        return mode is VoiceSpeechMode.Normal or VoiceSpeechMode.Whisper
            ? mode
            : VoiceSpeechMode.Normal;
    }
}

public static class VoiceTransmissionPolicy
{
    public static bool ShouldCapture(
        bool canTransmit,
        bool consoleOpen,
        bool pushToTalkPressed,
        VoiceTransmissionMode mode)
    {
        return canTransmit &&
            !consoleOpen &&
            (VoiceSettings.NormalizeTransmissionMode(mode)
                == VoiceTransmissionMode.AlwaysOn ||
             pushToTalkPressed);
    }

    public static VoiceCaptureIntent ResolveIntent(
        bool canTransmit,
        bool consoleOpen,
        bool pushToTalkPressed,
        bool whisperPressed,
        VoiceTransmissionMode mode)
    {
        if (!canTransmit || consoleOpen)
        {
            return VoiceCaptureIntent.None;
        }
        // Whisper captures even in push-to-talk mode with the push-to-talk key up, and wins over
        // Normal when both keys are held.
        if (whisperPressed)
        {
            return VoiceCaptureIntent.Capture(VoiceSpeechMode.Whisper);
        }

        var alwaysOn = VoiceSettings.NormalizeTransmissionMode(mode)
            == VoiceTransmissionMode.AlwaysOn;
        return alwaysOn || pushToTalkPressed
            ? VoiceCaptureIntent.Capture(VoiceSpeechMode.Normal)
            : VoiceCaptureIntent.None;
    }
}
