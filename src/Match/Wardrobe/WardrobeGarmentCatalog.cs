/*
 * Holds a fixed table of garments for each slot, where every list starts with a "none" entry, and
 * answers lookups by slot, by id, by index, and for the next id in a cycle. Unknown slots act as
 * empty lists. Ids that are not found fall back to the first entry.
 */
using System;
using System.Collections.Generic;

namespace ButlersMansion.Match.Wardrobe;

public static class WardrobeGarmentCatalog
{
    public const string NoneId = "none";

    private static readonly Dictionary<string, WardrobeGarment[]> Garments = new()
    {
        [WardrobeSlots.Shirt] =
        [
            None(WardrobeSlots.Shirt),
            new WardrobeGarment(
                "ape_shirt",
                "Ape Shirt",
                WardrobeSlots.Shirt,
                "res://assets/models/characters/Quaternius/skins/demo/ape_shirt/ape_shirt_mesh.tres",
                IconPath: null,
                SkinResourcePath: "res://assets/models/characters/Quaternius/skins/demo/ape_shirt/skeletas_ape_shirt.png"),
        ],
        [WardrobeSlots.Pants] =
        [
            None(WardrobeSlots.Pants),
            new WardrobeGarment(
                "banana_pants",
                "Banana Pants",
                WardrobeSlots.Pants,
                "res://assets/models/characters/Quaternius/skins/demo/banana_pants/banana_pants_mesh.tres",
                IconPath: null,
                SkinResourcePath: "res://assets/models/characters/Quaternius/skins/demo/banana_pants/skeletas_banana_pants.png"),
        ],
    };

    public static IReadOnlyList<WardrobeGarment> ForSlot(string slot)
        => Garments.TryGetValue(slot, out var items) ? items : Array.Empty<WardrobeGarment>();

    public static WardrobeGarment GetDefault(string slot)
    {
        var items = ForSlot(slot);
        // For a slot missing from the table, a fresh None garment is built, so callers still get a
        // garment.
        return items.Count > 0 ? items[0] : None(slot);
    }

    public static bool TryGet(string slot, string? garmentId, out WardrobeGarment garment)
    {
        if (!string.IsNullOrEmpty(garmentId))
        {
            foreach (var candidate in ForSlot(slot))
                if (candidate.Id == garmentId) { garment = candidate; return true; }
        }

        // Returns false even though garment is set to the slot default, so callers can tell a miss
        // from a hit.
        garment = GetDefault(slot);
        return false;
    }

    public static int IndexOf(string slot, string? garmentId)
    {
        // Null, empty and unknown ids all map to 0, the slot's first entry.
        if (string.IsNullOrEmpty(garmentId))
            return 0;

        var items = ForSlot(slot);
        for (int i = 0; i < items.Count; i++)
            if (items[i].Id == garmentId) return i;
        return 0;
    }

    public static string NextId(string slot, string? currentId, int delta)
    {
        var items = ForSlot(slot);
        if (items.Count == 0)
            return currentId ?? string.Empty;

        // Only the sign of delta counts, so a delta of 3 moves one step, just like 1.
        int step = Math.Sign(delta);
        if (step == 0)
            return string.IsNullOrEmpty(currentId) ? items[0].Id : currentId;
        if (items.Count == 1)
            return items[0].Id;

        int current = IndexOf(slot, currentId);
        // In C#, % keeps the sign of the left operand: with 2 items, current 0 and step -1 give -1
        // % 2 = -1, which the next line corrects to 1.
        int next = (current + step) % items.Count;
        if (next < 0) next += items.Count;
        return items[next].Id;
    }

    private static WardrobeGarment None(string slot) => new(NoneId, "None", slot);
}
