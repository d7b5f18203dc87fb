namespace ButlersMansion.Core.Settings;

/// <summary>
/// User-facing V-Sync choice persisted in settings. Godot still applies this through
/// RenderingServer's strictly-typed DisplayServer.VSyncMode boundary.
/// </summary>
public enum VSyncSetting : int
{
    /// <summary>
    /// Explicit values persist in settings files, so renumbering would change saved choices.
    /// </summary>
    Disabled = 0,
    Enabled = 1,
    Adaptive = 2,
    Mailbox = 3
}
