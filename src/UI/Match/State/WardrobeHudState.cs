namespace ButlersMansion.UI.Match.State;

/// <summary>
/// A single garment option shown in the wardrobe picker.
/// </summary>
public sealed record WardrobeGarmentHudItem(string Id, string DisplayName, string IconPath);

/// <summary>
/// A wearable slot (head/neck/body/...) together with its currently equipped garment
/// and the garments available to swap into it.
/// </summary>
public sealed record WardrobeSlotHudItem(
    string Slot,
    string SlotDisplayName,
    string CurrentGarmentId,
    WardrobeGarmentHudItem[] Available);

/// <summary>
/// Everything the wardrobe HUD panel renders. <see cref="Empty"/> is inactive and has no slots.
/// </summary>
public sealed record WardrobeHudState(bool IsActive, WardrobeSlotHudItem[] Slots)
{
    /// <summary>
    /// Record equality compares Slots by reference, so a state equals Empty only if it also uses
    /// Array.Empty, not a new zero-length array.
    /// </summary>
    public static WardrobeHudState Empty { get; } = new(false, System.Array.Empty<WardrobeSlotHudItem>());
}
