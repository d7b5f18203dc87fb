/*
 * Names the two wardrobe slots used as keys by the garment catalog.
 */
namespace ButlersMansion.Match.Wardrobe;

public static class WardrobeSlots
{
    public const string Shirt = "shirt";
    public const string Pants = "pants";

    public static readonly string[] All = { Shirt, Pants };

    public static bool IsValid(string slot) => slot is Shirt or Pants;
}
