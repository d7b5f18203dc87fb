/*
 * Holds gameplay input and camera settings and brings them back into range. Normalized builds a
 * new copy: sensitivity and field of view go through their clamp helpers, run and crouch modes go
 * through NormalizeInputMode, and InvertMouseY is copied unchanged.
 */
using System;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// 실행 중 조정하는 게임 조작 설정.
/// </summary>
public record struct GameplaySettings(
    float MouseSensitivity,
    float FieldOfViewDegrees = GameplaySettings.DefaultFieldOfViewDegrees,
    bool InvertMouseY = false,
    BinaryInputMode RunInputMode = BinaryInputMode.Hold,
    BinaryInputMode CrouchInputMode = BinaryInputMode.Hold)
{
    /// <summary>
    /// For example, 0.05 clamps to the 0.02 maximum and 0.00005 rises to the 0.0001 minimum.
    /// </summary>
    public const float DefaultMouseSensitivity = 0.002f;
    public const float MinMouseSensitivity = 0.0001f;
    public const float MaxMouseSensitivity = 0.02f;

    /// <summary>Camera field of view in degrees; the settings slider runs from 60 to 110.</summary>
    public const float DefaultFieldOfViewDegrees = 90f;
    public const float MinFieldOfViewDegrees = 60f;
    public const float MaxFieldOfViewDegrees = 110f;

    /// <summary>
    /// Only sensitivity is given, so the other members take their parameter defaults.
    /// </summary>
    public static GameplaySettings Default => new(DefaultMouseSensitivity);

    public GameplaySettings Normalized()
    {
        return new GameplaySettings(
            ClampMouseSensitivity(MouseSensitivity),
            ClampFieldOfViewDegrees(FieldOfViewDegrees),
            InvertMouseY,
            NormalizeInputMode(RunInputMode),
            NormalizeInputMode(CrouchInputMode));
    }

    public static float ClampMouseSensitivity(float value)
    {
        // Non-finite input resets to the 0.002 default instead of being clamped, so positive
        // infinity yields 0.002 rather than the 0.02 maximum.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultMouseSensitivity;
        }

        return Math.Clamp(value, MinMouseSensitivity, MaxMouseSensitivity);
    }

    /// <summary>Non-finite values reset to the default; others clamp to 60..110.</summary>
    public static float ClampFieldOfViewDegrees(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultFieldOfViewDegrees;
        }

        return Math.Clamp(value, MinFieldOfViewDegrees, MaxFieldOfViewDegrees);
    }

    /// <summary>Undefined enum values return Hold.</summary>
    public static BinaryInputMode NormalizeInputMode(BinaryInputMode mode)
        => mode is BinaryInputMode.Hold or BinaryInputMode.Toggle ? mode : BinaryInputMode.Hold;
}
