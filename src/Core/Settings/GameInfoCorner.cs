namespace ButlersMansion.Core.Settings;

/// <summary>
/// Screen corner for the in-game diagnostics widget (FPS / network status). Pure data: persists in
/// <see cref="HudSettings"/> and is applied by the HUD layer, so it must not reference Godot.
/// </summary>
public enum GameInfoCorner
{
    /// <summary>
    /// Read by the HUD layer; keep the order stable, since the value persists in settings.
    /// </summary>
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
