using ButlersMansion.Core.Input;

namespace ButlersMansion.Core.Settings;

/// <summary>Pure-C# description of a duplicate input-binding usage.</summary>
/// <param name="ActionName">Canonical action id (e.g. <c>move_up</c>).</param>
/// <param name="DisplayName">Human-readable action label (e.g. <c>Move up</c>).</param>
/// <param name="Slot">Which binding slot collided.</param>
public readonly record struct InputBindingConflict(string ActionName, string DisplayName, InputBindingSlot Slot);
