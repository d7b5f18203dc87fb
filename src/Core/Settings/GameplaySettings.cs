using System;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// 실행 중 조정하는 게임 조작 설정.
/// </summary>
public readonly record struct GameplaySettings(
    float MouseSensitivity)
{
    public const float DefaultMouseSensitivity = 0.002f;
    public const float MinMouseSensitivity = 0.0001f;
    public const float MaxMouseSensitivity = 0.02f;

    public static GameplaySettings Default => new(DefaultMouseSensitivity);

    public GameplaySettings Normalized()
    {
        return new GameplaySettings(ClampMouseSensitivity(MouseSensitivity));
    }

    public static float ClampMouseSensitivity(float value)
    {
        // NaN would survive Math.Clamp, so non-finite values, even negative infinity, reset to
        // 0.002 rather than to a limit.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultMouseSensitivity;
        }

        // Zero becomes 0.0001 and 0.05 becomes 0.02, so sensitivity is never zero.
        return Math.Clamp(value, MinMouseSensitivity, MaxMouseSensitivity);
    }
}
