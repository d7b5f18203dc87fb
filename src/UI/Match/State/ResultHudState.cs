using Godot;

namespace ButlersMansion.UI.Match.State;

public sealed record ResultHudState(
    string TitleText,
    string StatusText)
{
    /// <summary>
    /// Default shows a generic title and an empty status line.
    /// </summary>
    public static ResultHudState Empty { get; } =
        new(
            TitleText: "Result",
            StatusText: string.Empty);

    /// <summary>
    /// True once the round has a winner, until the match goes back to Prepare; the round outcome
    /// overlay shows only while it is set.
    /// </summary>
    public bool IsActive { get; init; }

    /// <summary>
    /// Title colour of the outcome overlay, following the local player's outcome.
    /// </summary>
    public Color AccentColor { get; init; } = Colors.White;

    /// <summary>
    /// The local player's outcome line (for example "Victory"); empty when there is none.
    /// </summary>
    public string SubtitleText { get; init; } = string.Empty;

    /// <summary>
    /// The round's closing message under the subtitle; empty hides it.
    /// </summary>
    public string FlavorText { get; init; } = string.Empty;
}
