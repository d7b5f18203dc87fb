/*
 * Loads item definitions from a catalog resource into a map keyed by exact ordinal id, and copies
 * them into other dictionaries on demand. Load clears the earlier definitions first, so a missing
 * catalog leaves the map empty. Entries without a definition or with a blank effective id are
 * skipped, and a repeated id keeps the later entry.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Items;
using Godot;

namespace ButlersMansion.Match.Items;

/// <summary>Loads item definitions from an <see cref="ItemCatalog"/> resource.</summary>
internal sealed class ItemCatalogStore
{
    private readonly Dictionary<string, ItemDefinition> _definitions = new(StringComparer.Ordinal);

    public ItemCatalog? Catalog { get; private set; }

    public IReadOnlyDictionary<string, ItemDefinition> Definitions => _definitions;

    public void Load(string path)
    {
        Catalog = GD.Load<ItemCatalog>(path);
        _definitions.Clear();
        if (Catalog == null)
        {
            Log.Warn("Inventory", "ItemCatalog not found at " + path);
            return;
        }

        foreach (var entry in Catalog.Entries)
        {
            if (entry?.Definition == null)
                continue;
            var id = entry.Definition.EffectiveItemId;
            if (!string.IsNullOrWhiteSpace(id))
                _definitions[id] = entry.Definition;
        }

        Log.Info("Inventory", $"Loaded item catalog with {_definitions.Count} definition(s)");
    }

    public void SeedInto(
        Dictionary<string, ItemDefinition> target)
    {
        // Overwrites target entries that share an id; target's other keys stay as they were.
        foreach (var (id, definition) in _definitions)
            target[id] = definition;
    }
}
