using System;
using Godot;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// Runtime graphics options selected in the option menu.
/// </summary>
public readonly record struct GraphicsSettings(
    WindowDisplayMode WindowMode,
    VSyncSetting VSyncMode,
    int FrameRateLimit,
    int ResolutionWidth,
    int ResolutionHeight)
{
    /// <summary>
    /// Defaults equal the minimums, so the non-positive fallback in the clamp helpers lands exactly
    /// on the lower bound. If a minimum is raised above its default, that fallback is then clamped
    /// up to the new minimum.
    /// </summary>
    public const int DefaultResolutionWidth = 1280;
    public const int DefaultResolutionHeight = 720;
    public const int MinResolutionWidth = 1280;
    public const int MinResolutionHeight = 720;
    /// <summary>
    /// Width and height are clamped independently, so aspect ratio is not kept: 1000x5000
    /// normalizes to 1280x4320.
    /// </summary>
    public const int MaxResolutionWidth = 7680;
    public const int MaxResolutionHeight = 4320;
    /// <summary>
    /// The frame cap range is 0 to this value. A negative cap clamps to 0 and so becomes uncapped,
    /// while 600 becomes 500.
    /// </summary>
    public const int MaxFrameRateLimit = 500;

    /// <summary>Creates default graphics options for the fixed menu lineup.</summary>
    public static GraphicsSettings Default => new(
        WindowDisplayMode.Windowed,
        VSyncSetting.Enabled,
        0,
        DefaultResolutionWidth,
        DefaultResolutionHeight);

    /// <summary>The selected window presentation mode.</summary>
    public WindowDisplayMode WindowMode { get; init; } = WindowMode;

    /// <summary>The selected vertical sync mode.</summary>
    public VSyncSetting VSyncMode { get; init; } = VSyncMode;

    /// <summary>The selected frame-rate cap. Zero means uncapped.</summary>
    public int FrameRateLimit { get; init; } = FrameRateLimit;

    /// <summary>The selected internal render width.</summary>
    public int ResolutionWidth { get; init; } = ResolutionWidth;

    /// <summary>The selected internal render height.</summary>
    public int ResolutionHeight { get; init; } = ResolutionHeight;

    /// <summary>The selected internal render width and height.</summary>
    public Vector2I Resolution => new(ResolutionWidth, ResolutionHeight);

    /// <summary>Returns valid graphics options derived from this settings instance.</summary>
    public GraphicsSettings Normalized() =>
        new(
            IsDefined(WindowMode) ? WindowMode : WindowDisplayMode.Windowed,
            IsDefined(VSyncMode) ? VSyncMode : VSyncSetting.Enabled,
            ClampFrameRateLimit(FrameRateLimit),
            ClampResolutionWidth(ResolutionWidth),
            ClampResolutionHeight(ResolutionHeight)
        );

    /// <summary>Clamps a frame-rate limit to supported values.</summary>
    public static int ClampFrameRateLimit(int value) =>
        Math.Clamp(value, 0, MaxFrameRateLimit);

    /// <summary>Clamps a graphics width, defaulting non-positive values to the baseline.</summary>
    public static int ClampResolutionWidth(int value) =>
        Math.Clamp(
            value <= 0 ? DefaultResolutionWidth : value,
            MinResolutionWidth,
            MaxResolutionWidth
        );

    /// <summary>Clamps a graphics height, defaulting non-positive values to the baseline.</summary>
    public static int ClampResolutionHeight(int value) =>
        Math.Clamp(
            value <= 0 ? DefaultResolutionHeight : value,
            MinResolutionHeight,
            MaxResolutionHeight
        );

    /// <summary>
    /// Integers cast to the enum that match no declared member fail this check, which makes
    /// Normalized fall back to its default.
    /// </summary>
    private static bool IsDefined<T>(T value)
        where T : struct, Enum => Enum.IsDefined(value);
}
