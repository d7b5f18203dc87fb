using ButlersMansion.Core.Settings;

namespace ButlersMansion.Match;

public interface IMatchClientRuntime
{
    /// <summary>
    /// Minimal client view; AutoloadMatchRuntime implements both this and the UI runtime.
    /// </summary>
    bool IsConsoleOverlayOpen { get; }

    /// <summary>
    /// True while the text chat's input line is open, so typing keeps voice capture off.
    /// </summary>
    bool IsChatTyping { get; }

    /// <summary>
    /// The player's current voice settings (input device, transmission mode).
    /// </summary>
    VoiceSettings Voice { get; }

    float GetMouseSensitivity(float fallback);
}
