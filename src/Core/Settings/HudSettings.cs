using System;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// Runtime HUD options selected in the option menu.
/// </summary>
public readonly record struct HudSettings(bool ShowGameInfo, GameInfoCorner GameInfoCorner)
{
    /// <summary>Creates default HUD options for the fixed menu lineup.</summary>
    public static HudSettings Default => new(
        ShowGameInfo: false,
        GameInfoCorner: GameInfoCorner.TopRight);

    /// <summary>Whether the fixed game-info text is shown. Defaults to off.</summary>
    public bool ShowGameInfo { get; init; } = ShowGameInfo;

    /// <summary>The selected screen corner for fixed game-info text.</summary>
    public GameInfoCorner GameInfoCorner { get; init; } = GameInfoCorner;

    /// <summary>Returns valid HUD options derived from this settings instance.</summary>
    public HudSettings Normalized() =>
        new(
            ShowGameInfo,
            Enum.IsDefined(GameInfoCorner) ? GameInfoCorner : Settings.GameInfoCorner.TopRight
        );
}

/// <summary>
/// Screen corners available for fixed game-info HUD text.
/// </summary>
public enum GameInfoCorner
{
    /// <summary>Top-left screen corner.</summary>
    TopLeft,

    /// <summary>Top-right screen corner.</summary>
    TopRight,

    /// <summary>Bottom-left screen corner.</summary>
    BottomLeft,

    /// <summary>Bottom-right screen corner.</summary>
    BottomRight,
}
