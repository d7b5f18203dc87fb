using ButlersMansion.Core.Input;

namespace ButlersMansion.Game.Controls;

/// <summary>
/// The two binding slots of one input action. A default value has both slots unbound.
/// </summary>
/// <param name="Primary">The binding in the primary slot.</param>
/// <param name="Secondary">The binding in the secondary slot.</param>
public readonly record struct InputActionBindings(InputBinding Primary, InputBinding Secondary)
{
    /// <summary>Bindings with only the primary slot set.</summary>
    public InputActionBindings(InputBinding primary)
        : this(primary, InputBinding.None)
    {
    }

    /// <summary>Returns the binding held in <paramref name="slot"/>.</summary>
    public InputBinding ForSlot(InputBindingSlot slot)
    {
        return slot == InputBindingSlot.Secondary ? Secondary : Primary;
    }

    /// <summary>Returns a copy with <paramref name="slot"/> holding <paramref name="binding"/>.</summary>
    public InputActionBindings WithSlot(InputBindingSlot slot, InputBinding binding)
    {
        return slot == InputBindingSlot.Secondary
            ? this with { Secondary = binding }
            : this with { Primary = binding };
    }

    /// <summary>Returns a copy with every slot that holds <paramref name="binding"/> cleared.</summary>
    public InputActionBindings Without(InputBinding binding)
    {
        return new InputActionBindings(
            Primary == binding ? InputBinding.None : Primary,
            Secondary == binding ? InputBinding.None : Secondary);
    }

    /// <summary>
    /// Returns valid bindings: a slot whose binding names no key or button becomes unbound, and a
    /// secondary equal to the primary is cleared, so one action never holds an input twice. Slots
    /// are not reordered, so a lone secondary binding stays in the secondary slot.
    /// </summary>
    public InputActionBindings Normalized()
    {
        var primary = NormalizeBinding(Primary);
        var secondary = NormalizeBinding(Secondary);
        return new InputActionBindings(primary, secondary == primary ? InputBinding.None : secondary);
    }

    /// <summary>
    /// Rebuilds the binding through its factory, which drops the field the kind does not use and
    /// turns a Key.None or MouseButton.None binding into the unbound value.
    /// </summary>
    private static InputBinding NormalizeBinding(InputBinding binding) => binding.Kind switch
    {
        InputBindingKind.Key => InputBinding.FromKey(binding.Key),
        InputBindingKind.MouseButton => InputBinding.FromMouseButton(binding.MouseButton),
        _ => InputBinding.None,
    };
}
