/*
 * A fixed, in-code registry of loot tables, keyed by exact, case-sensitive ordinal ids. It is
 * built once, when the class is first used. Find returns null for a null, empty or unknown id.
 */
using System;

namespace ButlersMansion.Game.World.Loot;

public static class LootTableRegistry
{
    private static readonly System.Collections.Generic.Dictionary<string, LootTableDefinition> _byId = Build();

    public static LootTableDefinition? Find(string? tableId) => string.IsNullOrEmpty(tableId) ? null : _byId.GetValueOrDefault(tableId);
    

    /// <summary>
    /// Exposes the dictionary's live key collection, which LootSpawnLocation uses to fill its
    /// TableId dropdown.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> Ids => _byId.Keys;

    private static System.Collections.Generic.Dictionary<string, LootTableDefinition> Build()
    {
        var byId = new System.Collections.Generic.Dictionary<string, LootTableDefinition>(StringComparer.Ordinal);
        
        Register(byId, new LootTableDefinition("flashlight_or_book", 0, new[]
        {
            new LootEntryDefinition("flashlight", 1, 1),
            new LootEntryDefinition("book", 1, 1),
        }));
        
        Register(byId, new LootTableDefinition("mostly_book", 0, new[]
        {
            new LootEntryDefinition("book", 1, 9),
            new LootEntryDefinition("flashlight", 1, 1),
        }));

        return byId;
    }

    private static void Register(System.Collections.Generic.Dictionary<string, LootTableDefinition> byId, LootTableDefinition table)
    {
        // Dictionary.Add throws on a repeated TableId, and because this runs during static
        // initialization, a duplicate surfaces as a TypeInitializationException on first use.
        byId.Add(table.TableId, table);
    }
}
