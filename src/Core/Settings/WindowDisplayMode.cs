namespace ButlersMansion.Core.Settings;

/// <summary>
/// User-facing window presentation choice persisted in settings.
/// The Godot boundary keeps its strictly-typed DisplayServer mode.
/// </summary>
public enum WindowDisplayMode : int
{
    /// <summary>
    /// Explicit values persist in settings; only append new modes with new numbers.
    /// </summary>
    Windowed = 0,
    Fullscreen = 1,
    ExclusiveFullscreen = 2
}
