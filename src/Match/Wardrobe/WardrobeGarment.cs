namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Record equality compares all six strings ordinally, not just Id. The resource paths are null
/// for a garment that has none, such as a slot's "none" entry.
/// </summary>
public sealed record WardrobeGarment(
    string Id,
    string DisplayName,
    string Slot,
    string? MeshResourcePath = null,
    string? SkinResourcePath = null,
    string? IconPath = null);
