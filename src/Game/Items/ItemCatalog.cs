/*
 * Godot resource that lists item entries, with lookup by item id and a lazily filtered sequence of
 * the lootable entries.
 */
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Game.Items;

[GlobalClass]
public partial class ItemCatalog : Resource
{
    [Export] public Godot.Collections.Array<ItemCatalogEntry> Entries { get; set; } = new();

    public bool TryGet(string itemId, out ItemCatalogEntry? entry)
    {
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            foreach (ItemCatalogEntry? e in Entries)
            {
                // Ids must match exactly, with no trimming or case folding; entries with a null
                // definition are skipped and the first match wins.
                if (e?.Definition is not null && e.Definition.EffectiveItemId == itemId)
                {
                    entry = e;
                    return true;
                }
            }
        }

        entry = null;
        return false;
    }

    public IEnumerable<ItemCatalogEntry> Lootable
    {
        get
        {
            foreach (ItemCatalogEntry? e in Entries)
            {
                // An entry without a definition or world scene is never yielded, even when it is
                // marked lootable.
                if (e is null || e.Definition is null || e.WorldScene is null) continue;
                if (e.IsLootable) yield return e;
            }
        }
    }
}
