/*
 * Fixed voice format: 16 kHz mono with 320-sample frames, so each frame is 20 ms and there are 50
 * frames a second.
 */
namespace ButlersMansion.Game.Voice;

public static class VoiceConstants
{
    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int FrameSize = 320;
    public const int MaxOpusPacketBytes = 1275;
    public const int FramesPerSecond = SampleRate / FrameSize;
}
