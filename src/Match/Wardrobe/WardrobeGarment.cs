namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Record equality compares all six strings ordinally, not just Id.
/// </summary>
public sealed record WardrobeGarment(
    string Id,
    string DisplayName,
    string Slot,
    string MeshResourcePath,
    string SkinResourcePath,
    string IconPath);
