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

    /// <summary>
    /// A prompt is shown whenever there is prompt text; a blank prompt hides it.
    /// </summary>
    public bool IsVisible => !string.IsNullOrWhiteSpace(PromptText);

    /// <summary>
    /// The key of the prompt on its own (for example "E"), for views that draw it as a keycap.
    /// </summary>
    public string KeyText { get; init; } = string.Empty;

    /// <summary>
    /// The action on its own (for example "Open" or "Kill"), without the key or the "Hold" prefix.
    /// </summary>
    public string VerbText { get; init; } = string.Empty;

    /// <summary>
    /// What the action is aimed at (a player or an object's name); empty when the prompt names
    /// none.
    /// </summary>
    public string TargetName { get; init; } = string.Empty;

    /// <summary>
    /// True when the action is performed by holding the key rather than tapping it.
    /// </summary>
    public bool IsHold { get; init; }
}
