namespace ButlersMansion.UI.Match.State;

public sealed record InteractionHudState(
    string PromptText,
    bool ShowHoldProgress,
    float HoldProgress01)
{
    /// <summary>
    /// Default with the hold bar hidden and its progress at zero.
    /// </summary>
    public static InteractionHudState Empty { get; } =
        new(
            PromptText: string.Empty,
            ShowHoldProgress: false,
            HoldProgress01: 0f);
}
