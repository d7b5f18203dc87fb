using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ButlersMansion.Core.Input;
using Godot;

namespace ButlersMansion.Game.Controls;

/// <summary>
/// The game's input actions and their default bindings. The InputMap holds no actions until
/// <see cref="EnsureDefaults"/> registers them at start.
/// </summary>
public static class GameInputActions
{
    private const string MovementGroup = "Movement";
    private const string ActionsGroup = "Actions";
    private const string CommunicationGroup = "Communication";
    private const string InterfaceGroup = "Interface";

    /// <summary>
    /// Every game action, each group's actions adjacent, since the keybindings page starts a new
    /// heading whenever the group changes from one action to the next.
    /// </summary>
    public static IReadOnlyList<InputActionDefinition> All { get; } =
    [
        Define("player_move_forward", "Move forward", MovementGroup, Key.W),
        Define("player_move_back", "Move back", MovementGroup, Key.S),
        Define("player_move_left", "Move left", MovementGroup, Key.A),
        Define("player_move_right", "Move right", MovementGroup, Key.D),
        Define("player_run", "Run", MovementGroup, Key.Shift),
        Define("player_crouch", "Crouch", MovementGroup, Key.Ctrl),
        Define("player_interact", "Interact", ActionsGroup, Key.E),
        Define("player_kill", "Kill", ActionsGroup, Key.F),
        Define("spectator_cycle_next", "Spectate next", ActionsGroup, InputBinding.FromMouseButton(MouseButton.Left)),
        Define("player_push_to_talk", "Push to talk", CommunicationGroup, Key.V),
        Define("player_whisper", "Whisper", CommunicationGroup, InputBinding.None),
        Define("chat_open", "Open chat", CommunicationGroup, Key.T),
        Define("player_scoreboard", "Scoreboard", InterfaceGroup, Key.Tab),
        // The debug console key is fixed, so no rebinding can leave the console unreachable.
        Define("console_toggle", "Toggle console", InterfaceGroup, Key.Quoteleft, rebindable: false),
    ];

    /// <summary>
    /// Godot's built-in UI actions that the game reads, with the engine's default keys. Godot
    /// registers these itself; here nothing does, so <see cref="EnsureDefaults"/> adds them too.
    /// </summary>
    private static readonly (string ActionName, Key[] Keys)[] BuiltInUiActions =
    [
        ("ui_accept", [Key.Enter, Key.KpEnter, Key.Space]),
        ("ui_cancel", [Key.Escape]),
    ];

    private static readonly Dictionary<string, InputActionDefinition> ByName =
        All.ToDictionary(static definition => definition.ActionName, StringComparer.Ordinal);

    /// <summary>Looks up a game action by its InputMap name.</summary>
    public static bool TryGetDefinition(
        string actionName,
        [MaybeNullWhen(false)] out InputActionDefinition definition)
    {
        return ByName.TryGetValue(actionName, out definition);
    }

    /// <summary>
    /// Adds each game action and each built-in UI action the game reads to the InputMap with its
    /// default bindings. An action that already exists is left as it is, so calling this again
    /// never undoes bindings applied since.
    /// </summary>
    public static void EnsureDefaults()
    {
        foreach (var definition in All)
        {
            var bindings = definition.DefaultBindings;
            AddActionIfMissing(definition.ActionName, [bindings.Primary, bindings.Secondary]);
        }

        foreach (var (actionName, keys) in BuiltInUiActions)
        {
            AddActionIfMissing(actionName, keys.Select(InputBinding.FromKey));
        }
    }

    /// <summary>
    /// Returns the key of the first key event bound to <paramref name="action"/>, preferring its
    /// physical keycode, or <paramref name="fallback"/> when the action is missing or has no key.
    /// </summary>
    public static Key FirstPhysicalKey(string action, Key fallback)
    {
        if (!InputMap.HasAction(action))
        {
            return fallback;
        }

        foreach (var inputEvent in InputMap.ActionGetEvents(action))
        {
            if (inputEvent is not InputEventKey key)
            {
                continue;
            }

            var keycode = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
            if (keycode != Key.None)
            {
                return keycode;
            }
        }

        return fallback;
    }

    private static void AddActionIfMissing(string actionName, IEnumerable<InputBinding> bindings)
    {
        if (InputMap.HasAction(actionName))
        {
            return;
        }

        InputMap.AddAction(actionName);
        foreach (var binding in bindings)
        {
            // Unbound slots make no event.
            if (binding.ToInputEvent() is { } inputEvent)
            {
                InputMap.ActionAddEvent(actionName, inputEvent);
            }
        }
    }

    private static InputActionDefinition Define(
        string actionName,
        string displayName,
        string group,
        Key key,
        bool rebindable = true)
    {
        return Define(actionName, displayName, group, InputBinding.FromKey(key), rebindable);
    }

    private static InputActionDefinition Define(
        string actionName,
        string displayName,
        string group,
        InputBinding primary,
        bool rebindable = true)
    {
        return new InputActionDefinition(actionName, displayName, group, rebindable, new InputActionBindings(primary));
    }
}
