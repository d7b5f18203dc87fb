namespace ButlersMansion.Core.Settings;

/// <summary>
/// 오디오, 조작, 그래픽, HUD 설정 묶음.
/// </summary>
public readonly record struct GameSettings(
    AudioSettings Audio,
    GameplaySettings Gameplay,
    GraphicsSettings Graphics,
    HudSettings Hud)
{
    public static GameSettings Default => new(
        AudioSettings.Default,
        GameplaySettings.Default,
        GraphicsSettings.Default,
        HudSettings.Default);

    /// <summary>
    /// Graphics and HUD take their defaults when only audio and gameplay are given.
    /// </summary>
    public GameSettings(AudioSettings audio, GameplaySettings gameplay)
        : this(audio, gameplay, GraphicsSettings.Default, HudSettings.Default)
    {
    }

    public GameSettings(
        AudioSettings audio,
        GameplaySettings gameplay,
        GraphicsSettings graphics)
        : this(audio, gameplay, graphics, HudSettings.Default)
    {
    }

    /// <summary>
    /// Every group is normalized, so one call brings all four groups back within their limits.
    /// </summary>
    public GameSettings Normalized()
    {
        return new GameSettings(
            Audio.Normalized(),
            Gameplay.Normalized(),
            Graphics.Normalized(),
            Hud.Normalized());
    }
}
