namespace ButlersMansion.Core.Settings;

/// <summary>
/// 오디오, 조작, 그래픽, HUD, 인터페이스, 음성, 키 설정 묶음.
/// </summary>
public record struct GameSettings(
    AudioSettings Audio,
    GameplaySettings Gameplay,
    GraphicsSettings Graphics,
    HudSettings Hud,
    InterfaceSettings Interface,
    VoiceSettings Voice,
    InputBindingsSettings InputBindings)
{
    public static GameSettings Default => new(
        AudioSettings.Default,
        GameplaySettings.Default,
        GraphicsSettings.Default,
        HudSettings.Default,
        InterfaceSettings.Default,
        VoiceSettings.Default,
        InputBindingsSettings.Default);

    /// <summary>
    /// Graphics, HUD, interface, voice and bindings take their defaults when only audio and
    /// gameplay are given.
    /// </summary>
    public GameSettings(AudioSettings audio, GameplaySettings gameplay)
        : this(audio, gameplay, GraphicsSettings.Default)
    {
    }

    public GameSettings(
        AudioSettings audio,
        GameplaySettings gameplay,
        GraphicsSettings graphics)
        : this(
            audio,
            gameplay,
            graphics,
            HudSettings.Default,
            InterfaceSettings.Default,
            VoiceSettings.Default,
            InputBindingsSettings.Default)
    {
    }

    /// <summary>
    /// Every group is normalized, so one call brings all seven groups back within their limits.
    /// Missing bindings (as in a default value) become the default bindings.
    /// </summary>
    public GameSettings Normalized()
    {
        return new GameSettings(
            Audio.Normalized(),
            Gameplay.Normalized(),
            Graphics.Normalized(),
            Hud.Normalized(),
            Interface.Normalized(),
            Voice.Normalized(),
            (InputBindings ?? InputBindingsSettings.Default).Normalized());
    }
}
