namespace ButlersMansion.Match;

public interface IMatchClientRuntime
{
    /// <summary>
    /// Minimal client view; AutoloadMatchRuntime implements both this and the UI runtime.
    /// </summary>
    bool IsConsoleOverlayOpen { get; }

    float GetMouseSensitivity(float fallback);
}
