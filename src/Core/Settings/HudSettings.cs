using System;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// Runtime HUD options selected in the option menu.
/// </summary>
public record struct HudSettings(bool ShowGameInfo, GameInfoCorner GameInfoCorner)
{
    /// <summary>Default distance in pixels between HUD panels and the screen edges.</summary>
    public const float DefaultEdgeMargin = 22.0f;

    /// <summary>Smallest allowed edge margin; zero places panels against the edge.</summary>
    public const float MinEdgeMargin = 0.0f;

    /// <summary>Largest allowed edge margin.</summary>
    public const float MaxEdgeMargin = 96.0f;

    /// <summary>Creates default HUD options for the fixed menu lineup.</summary>
    public static HudSettings Default => new(
        ShowGameInfo: false,
        GameInfoCorner: GameInfoCorner.TopRight);

    /// <summary>Whether the fixed game-info text is shown. Defaults to off.</summary>
    public bool ShowGameInfo { get; set; } = ShowGameInfo;

    /// <summary>The selected screen corner for fixed game-info text.</summary>
    public GameInfoCorner GameInfoCorner { get; set; } = GameInfoCorner;

    /// <summary>Horizontal distance in pixels between HUD panels and the screen edges.</summary>
    public float EdgeMarginX { get; set; } = DefaultEdgeMargin;

    /// <summary>Vertical distance in pixels between HUD panels and the screen edges.</summary>
    public float EdgeMarginY { get; set; } = DefaultEdgeMargin;

    /// <summary>Returns valid HUD options derived from this settings instance.</summary>
    public HudSettings Normalized() =>
        new(
            ShowGameInfo,
            Enum.IsDefined(GameInfoCorner) ? GameInfoCorner : Settings.GameInfoCorner.TopRight
        )
        {
            EdgeMarginX = ClampEdgeMarginX(EdgeMarginX),
            EdgeMarginY = ClampEdgeMarginY(EdgeMarginY),
        };

    /// <summary>Clamps a horizontal edge margin; non-finite values give the default.</summary>
    public static float ClampEdgeMarginX(float value) => ClampEdgeMargin(value);

    /// <summary>Clamps a vertical edge margin; non-finite values give the default.</summary>
    public static float ClampEdgeMarginY(float value) => ClampEdgeMargin(value);

    private static float ClampEdgeMargin(float value) =>
        float.IsNaN(value) || float.IsInfinity(value)
            ? DefaultEdgeMargin
            : Math.Clamp(value, MinEdgeMargin, MaxEdgeMargin);
}
