/*
 * Immutable inventory HUD snapshot: a visibility flag plus one entry per slot, with key label,
 * equip state and item details.
 */
namespace ButlersMansion.UI.Match.State;

public sealed record InventoryHudState(
    bool IsVisible,
    InventorySlotHudItem[] Slots)
{
    /// <summary>
    /// Shared hidden default with no slots; its array is empty rather than null.
    /// </summary>
    public static InventoryHudState Empty { get; } = new(
        IsVisible: false,
        Slots: System.Array.Empty<InventorySlotHudItem>());
}

public sealed record InventorySlotHudItem(
    int SlotIndex,
    string KeyLabel,
    bool IsEquipped,
    bool IsEmpty,
    string InstanceId,
    string DefinitionId,
    string DisplayName,
    Godot.Texture2D? Icon);
