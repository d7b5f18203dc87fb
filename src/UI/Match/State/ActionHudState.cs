/*
 * Immutable record of the action HUD's role line, status line and interaction prompt.
 */
namespace ButlersMansion.UI.Match.State;

public sealed record ActionHudState(
    string RoleText,
    string StatusText,
    InteractionHudState Interaction)
{
    /// <summary>
    /// Default: unknown role, no prompt.
    /// </summary>
    public static ActionHudState Empty { get; } =
        new(
            RoleText: "Role: Unknown",
            StatusText: string.Empty,
            Interaction: InteractionHudState.Empty);
}
