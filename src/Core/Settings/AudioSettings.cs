using System;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// 마스터, 음악, 효과음 볼륨과 출력 장치 설정.
/// </summary>
public record struct AudioSettings(
    float MasterVolume,
    float MusicVolume,
    float SfxVolume,
    string OutputDeviceName = AudioSettings.DefaultOutputDeviceName)
{
    public const float DefaultMasterVolume = 1.0f;
    public const float DefaultMusicVolume = 1.0f;
    public const float DefaultSfxVolume = 1.0f;

    /// <summary>Output device name meaning the system's default device.</summary>
    public const string DefaultOutputDeviceName = "Default";

    public static AudioSettings Default => new(
        DefaultMasterVolume,
        DefaultMusicVolume,
        DefaultSfxVolume);

    public AudioSettings Normalized()
    {
        return new AudioSettings(
            ClampVolume(MasterVolume),
            ClampVolume(MusicVolume),
            ClampVolume(SfxVolume),
            NormalizeOutputDeviceName(OutputDeviceName));
    }

    /// <summary>Normalizes empty names to the default device and trims surrounding whitespace.</summary>
    public static string NormalizeOutputDeviceName(string? value)
        => string.IsNullOrWhiteSpace(value) ? DefaultOutputDeviceName : value.Trim();

    public static float ClampVolume(float value)
    {
        // Math.Clamp passes NaN through, so non-finite values take the default 1.0 instead;
        // negative infinity gives full volume, not silence.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultMasterVolume;
        }

        // For example, 1.5 becomes 1.0 and -0.2 becomes 0.
        return Math.Clamp(value, 0.0f, 1.0f);
    }
}
