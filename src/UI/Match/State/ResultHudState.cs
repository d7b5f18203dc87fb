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
}
