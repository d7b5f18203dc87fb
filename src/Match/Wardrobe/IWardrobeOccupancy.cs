namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Marks a server occupancy spot as a wardrobe, so the wardrobe system knows a peer occupying it
/// may choose garments.
/// </summary>
public interface IWardrobeOccupancy
{
}
