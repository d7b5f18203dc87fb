/*
 * Shared audio filter limits; the maximum cutoff sits one hertz below half the sample rate.
 */
namespace ButlersMansion.Game.Audio;

public static class AudioPropagationConstants
{
    public const int FilterSampleRate = 48000;
    public const int MaxFilterCutoffHz = 23999;
    public const float DefaultHardBlockObstructionDb = 32.0f;
}
