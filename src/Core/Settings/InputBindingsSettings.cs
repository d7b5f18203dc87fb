/*
 * Holds a player's input bindings per action as an immutable value. Each change copies the
 * effective bindings of every action in GameInputActions.All into a new dictionary, edits that
 * copy and returns a new normalized instance. Lookups fall back to an action's default bindings
 * when nothing is stored for it. SetBinding assigns a binding and strips it from other rebindable
 * actions, while TryFindConflict only reports the first clash. Equality and hashing compare
 * effective bindings, so a sparse instance equals a complete one holding the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Input;
using ButlersMansion.Game.Controls;

namespace ButlersMansion.Core.Settings;

public sealed class InputBindingsSettings : IEquatable<InputBindingsSettings>
{
    /// <summary>
    /// Ordinal keys; entries may be missing, and GetBindings fills those from defaults.
    /// </summary>
    private readonly Dictionary<string, InputActionBindings> _bindings;

    public InputBindingsSettings()
        : this((IEnumerable<KeyValuePair<string, InputActionBindings>>?)null)
    {
    }

    /// <summary>
    /// Names that TryGetDefinition rejects are dropped and each kept value is normalized; a
    /// repeated name keeps its last value. With null input the instance is empty, so every lookup
    /// yields defaults.
    /// </summary>
    public InputBindingsSettings(IEnumerable<KeyValuePair<string, InputActionBindings>>? bindings)
    {
        _bindings = new Dictionary<string, InputActionBindings>(StringComparer.Ordinal);
        if (bindings is null)
        {
            return;
        }

        foreach (var (actionName, actionBindings) in bindings)
        {
            if (GameInputActions.TryGetDefinition(actionName, out _))
            {
                _bindings[actionName] = actionBindings.Normalized();
            }
        }
    }

    /// <summary>
    /// Keeps the given dictionary without copying it, so callers pass a fresh one they no longer
    /// modify.
    /// </summary>
    private InputBindingsSettings(Dictionary<string, InputActionBindings> bindings)
    {
        _bindings = bindings;
    }

    /// <summary>
    /// Builds a new instance on every access.
    /// </summary>
    public static InputBindingsSettings Default => new(BuildDefaultBindings());

    /// <summary>
    /// An unknown name with no stored entry returns default(InputActionBindings).
    /// </summary>
    public InputActionBindings GetBindings(string actionName)
    {
        if (_bindings.TryGetValue(actionName, out var bindings))
        {
            return bindings.Normalized();
        }

        return GameInputActions.TryGetDefinition(actionName, out var definition)
            ? definition.DefaultBindings
            : default;
    }

    /// <summary>
    /// Returns this unchanged, with displacedActionName null, when the action is unknown or not
    /// rebindable.
    /// </summary>
    public InputBindingsSettings SetBinding(
        string actionName,
        InputBindingSlot slot,
        InputBinding binding,
        out string? displacedActionName)
    {
        displacedActionName = null;
        if (!GameInputActions.TryGetDefinition(actionName, out var definition) ||
            !definition.Rebindable)
        {
            return this;
        }

        // Edits a copy so this instance is never modified.
        var updated = ToCompleteDictionary();
        // Kept so that an action left with no bindings can take over the replaced binding, which
        // makes the change a swap.
        var previousBinding = updated[actionName].ForSlot(slot);
        updated[actionName] = updated[actionName].WithSlot(slot, binding).Normalized();

        // Assigning None only clears the slot; nothing is displaced.
        if (!binding.IsNone)
        {
            foreach (var candidate in GameInputActions.All.Where(static action => action.Rebindable))
            {
                var candidateName = candidate.ActionName;
                var candidateBindings = updated[candidateName];
                if (candidateName == actionName)
                {
                    // For the target action itself, the same binding is cleared from its other
                    // slot so one action never holds it twice.
                    updated[candidateName] = RemoveDuplicateFromOtherSlot(candidateBindings, slot, binding);
                    continue;
                }

                if (candidateBindings.Primary != binding && candidateBindings.Secondary != binding)
                {
                    continue;
                }

                // Only the first displaced action's display name is reported, though later matches
                // are still stripped.
                displacedActionName ??= candidate.DisplayName;
                var displaced = candidateBindings.Without(binding);
                // Example: giving Interact's primary the key E when it held F, while another
                // action held only E, leaves that action empty, so it receives F as its primary.
                if (displaced.Primary.IsNone && displaced.Secondary.IsNone && !previousBinding.IsNone)
                {
                    displaced = displaced.WithSlot(InputBindingSlot.Primary, previousBinding).Normalized();
                }

                updated[candidateName] = displaced;
            }
        }

        return new InputBindingsSettings(updated).Normalized();
    }

    /// <summary>
    /// Read-only. Scans rebindable actions in the order of All and reports the first slot holding
    /// the binding, other than the slot being edited. None never conflicts.
    /// </summary>
    public bool TryFindConflict(
        string actionName,
        InputBindingSlot slot,
        InputBinding binding,
        out InputBindingConflict conflict)
    {
        conflict = default;
        if (binding.IsNone)
        {
            return false;
        }

        var rebindableActions = GameInputActions.All.Where(static action => action.Rebindable);
        foreach (var candidate in rebindableActions)
        {
            // Uses effective bindings, defaults included.
            var candidateBindings = GetBindings(candidate.ActionName);
            if (candidateBindings.Primary == binding &&
                !IsSameBindingSlot(candidate.ActionName, InputBindingSlot.Primary, actionName, slot))
            {
                conflict = new InputBindingConflict(candidate.ActionName, candidate.DisplayName, InputBindingSlot.Primary);
                return true;
            }

            // Primary is checked first, so if both slots match, the primary slot is reported.
            if (candidateBindings.Secondary == binding &&
                !IsSameBindingSlot(candidate.ActionName, InputBindingSlot.Secondary, actionName, slot))
            {
                conflict = new InputBindingConflict(candidate.ActionName, candidate.DisplayName, InputBindingSlot.Secondary);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unknown names return this. Any known action, rebindable or not, is restored to its defaults.
    /// </summary>
    public InputBindingsSettings ResetAction(string actionName)
    {
        if (!GameInputActions.TryGetDefinition(actionName, out var definition))
        {
            return this;
        }

        var updated = ToCompleteDictionary();
        updated[actionName] = definition.DefaultBindings;
        return new InputBindingsSettings(updated).Normalized();
    }

    public InputBindingsSettings ResetAll()
    {
        return Default;
    }

    /// <summary>
    /// The result holds exactly one normalized entry per action in All.
    /// </summary>
    public InputBindingsSettings Normalized()
    {
        var complete = new Dictionary<string, InputActionBindings>(StringComparer.Ordinal);
        foreach (var definition in GameInputActions.All)
        {
            var bindings = _bindings.TryGetValue(definition.ActionName, out var candidate)
                ? candidate
                : definition.DefaultBindings;
            complete[definition.ActionName] = bindings.Normalized();
        }

        return new InputBindingsSettings(complete);
    }

    /// <summary>
    /// Lazy: Normalized runs when enumeration starts, and entries follow the order of All.
    /// </summary>
    public IEnumerable<KeyValuePair<string, InputActionBindings>> EnumerateBindings()
    {
        var settings = Normalized();
        foreach (var definition in GameInputActions.All)
        {
            yield return new KeyValuePair<string, InputActionBindings>(
                definition.ActionName,
                settings.GetBindings(definition.ActionName));
        }
    }

    /// <summary>
    /// Compares effective bindings action by action, so stored and default values that match count
    /// as equal.
    /// </summary>
    public bool Equals(InputBindingsSettings? other)
    {
        if (other is null)
        {
            return false;
        }

        foreach (var definition in GameInputActions.All)
        {
            if (GetBindings(definition.ActionName) != other.GetBindings(definition.ActionName))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return obj is InputBindingsSettings settings && Equals(settings);
    }

    /// <summary>
    /// Hashes the same values Equals compares, so equal instances get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = default(HashCode);
        foreach (var definition in GameInputActions.All)
        {
            hash.Add(definition.ActionName, StringComparer.Ordinal);
            hash.Add(GetBindings(definition.ActionName));
        }

        return hash.ToHashCode();
    }

    private Dictionary<string, InputActionBindings> ToCompleteDictionary()
    {
        var complete = new Dictionary<string, InputActionBindings>(StringComparer.Ordinal);
        foreach (var definition in GameInputActions.All)
        {
            complete[definition.ActionName] = GetBindings(definition.ActionName);
        }

        return complete;
    }

    /// <summary>
    /// Clears only the slot opposite the target, and only when it holds the same binding.
    /// </summary>
    private static InputActionBindings RemoveDuplicateFromOtherSlot(
        InputActionBindings bindings,
        InputBindingSlot targetSlot,
        InputBinding binding)
    {
        return targetSlot == InputBindingSlot.Primary
            ? bindings with { Secondary = bindings.Secondary == binding ? InputBinding.None : bindings.Secondary }
            : bindings with { Primary = bindings.Primary == binding ? InputBinding.None : bindings.Primary };
    }

    /// <summary>
    /// True only for the same action name, compared ordinally, and the same slot.
    /// </summary>
    private static bool IsSameBindingSlot(
        string candidateActionName,
        InputBindingSlot candidateSlot,
        string targetActionName,
        InputBindingSlot targetSlot)
    {
        return candidateSlot == targetSlot &&
            string.Equals(candidateActionName, targetActionName, StringComparison.Ordinal);
    }

    /// <summary>
    /// The constructor then filters and normalizes these pairs.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, InputActionBindings>> BuildDefaultBindings()
    {
        foreach (var definition in GameInputActions.All)
        {
            yield return new KeyValuePair<string, InputActionBindings>(
                definition.ActionName,
                definition.DefaultBindings);
        }
    }
}
