namespace ButlersMansion.Game.Controls;

/// <summary>
/// One game input action: its InputMap name, how the keybindings page shows it, and the bindings
/// it starts with.
/// </summary>
/// <param name="ActionName">InputMap action name (e.g. <c>player_interact</c>).</param>
/// <param name="DisplayName">Human-readable action label (e.g. <c>Interact</c>).</param>
/// <param name="Group">Heading the keybindings page lists the action under.</param>
/// <param name="Rebindable">
/// Whether the player may change the bindings. Fixed actions get no row on the keybindings page
/// and are never reported as conflicts.
/// </param>
/// <param name="DefaultBindings">Bindings used until the player changes them.</param>
public sealed record InputActionDefinition(
    string ActionName,
    string DisplayName,
    string Group,
    bool Rebindable,
    InputActionBindings DefaultBindings);
