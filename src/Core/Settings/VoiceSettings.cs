namespace ButlersMansion.Core.Settings;

/// <summary>
/// User-facing microphone preferences: the captured input device and
/// transmission mode.
/// </summary>
public record struct VoiceSettings(
    string InputDeviceName,
    VoiceTransmissionMode TransmissionMode = VoiceTransmissionMode.PushToTalk)
{
    /// <summary>Default captured-microphone preference.</summary>
    public const string DefaultInputDeviceName = "Default";

    /// <summary>Default transmission mode.</summary>
    public const VoiceTransmissionMode DefaultTransmissionMode = VoiceTransmissionMode.PushToTalk;

    /// <summary>Reset/default settings record.</summary>
    public static VoiceSettings Default => new(DefaultInputDeviceName, DefaultTransmissionMode);

    /// <summary>Returns a safe sentinel or trimmed device name.</summary>
    public VoiceSettings Normalized() =>
        new(NormalizeInputDeviceName(InputDeviceName), NormalizeTransmissionMode(TransmissionMode));

    /// <summary>Normalizes empty names to the sentinel and trims surrounding whitespace.</summary>
    public static string NormalizeInputDeviceName(string? value)
        => string.IsNullOrWhiteSpace(value) ? DefaultInputDeviceName : value.Trim();

    /// <summary>Defined modes pass through; undefined enum values return push-to-talk.</summary>
    public static VoiceTransmissionMode NormalizeTransmissionMode(VoiceTransmissionMode mode)
        => mode is VoiceTransmissionMode.PushToTalk or VoiceTransmissionMode.AlwaysOn
            ? mode
            : DefaultTransmissionMode;
}
