namespace ButlersMansion.Game.World.Interactions;

/// <summary>
/// How an object offers itself to a peer: a tap or a hold, the verb shown in the prompt, the hold
/// duration in seconds (0 for a tap) and an optional target name. Equality compares the values, so
/// a freshly built identical descriptor is equal to the previous one.
/// </summary>
public readonly record struct InteractionDescriptor(
    InteractionKind Kind,
    string Verb,
    float HoldDuration,
    string? TargetName = null)
{
    /// <summary>A single instant interaction.</summary>
    public static InteractionDescriptor Tap(string verb, string? targetName = null) =>
        new(InteractionKind.Tap, verb, 0f, targetName);

    /// <summary>A sustained press that completes after <paramref name="seconds"/>.</summary>
    public static InteractionDescriptor Hold(string verb, float seconds) =>
        new(InteractionKind.Hold, verb, seconds);

    /// <summary>The same descriptor naming <paramref name="targetName"/> as its target.</summary>
    public InteractionDescriptor WithTarget(string? targetName) => this with { TargetName = targetName };
}
