namespace ButlersMansion.Game.Chores;

/// <summary>
/// How a chore part is offered to players: its part and action keys, the prompt label, the hold
/// time (zero for a tap) and the item capability it needs. Server objects and client prompts
/// build it the same way, so both agree.
/// </summary>
public sealed record ChoreInteractionSpec(
    string PartKey,
    string ActionKey,
    string Label,
    float HoldDuration,
    string RequiredCapability)
{
    /// <summary>
    /// The label trimmed, or "Interact" when it is blank.
    /// </summary>
    public string EffectiveLabel => string.IsNullOrWhiteSpace(Label) ? "Interact" : Label.Trim();

    /// <summary>
    /// The capability trimmed and lowercased as item capabilities are; empty when none is needed.
    /// </summary>
    public string NormalizedRequiredCapability => string.IsNullOrWhiteSpace(RequiredCapability)
        ? string.Empty
        : RequiredCapability.Trim().ToLowerInvariant();

    /// <summary>
    /// A single instant interaction.
    /// </summary>
    public static ChoreInteractionSpec Tap(string partKey, string actionKey, string label, string requiredCapability = "") =>
        new(partKey, actionKey, label, 0.0f, requiredCapability);

    /// <summary>
    /// An interaction held for <paramref name="holdDuration"/> seconds.
    /// </summary>
    public static ChoreInteractionSpec Hold(string partKey, string actionKey, string actionLabel, float holdDuration, string requiredCapability = "") =>
        new(partKey, actionKey, actionLabel, holdDuration, requiredCapability);
}
