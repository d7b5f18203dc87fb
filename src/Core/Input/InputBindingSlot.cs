/*
 * Identifies which of two binding slots an input uses: primary (0) or secondary (1).
 */
namespace ButlersMansion.Core.Input;

public enum InputBindingSlot
{
    Primary = 0,
    Secondary = 1
}
