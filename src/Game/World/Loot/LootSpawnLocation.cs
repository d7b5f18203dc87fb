/*
 * Marks a place in the scene where loot may spawn, naming the loot table it draws from and how
 * that table is rolled. The location id is resolved through SceneIdentity with the "loot" argument
 * and cached. The table is looked up in LootTableRegistry on every access. In the editor, TableId
 * becomes a dropdown of the registered ids, and the warnings check the chosen table's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ButlersMansion.Game.World.Loot;

[Tool]
[GlobalClass]
public partial class LootSpawnLocation : Node3D
{
    [Export] public string LocationId { get; set; } = string.Empty;
    [Export] public string TableId { get; set; } = string.Empty;
    [Export] public LootSpawnRule Rule { get; set; } = LootSpawnRule.IndependentRolls;

    private string? _effectiveLocationId;

    /// <summary>
    /// The lazy fallback gives callers that read the id before _Ready the same resolution, and
    /// _Ready then sets it explicitly.
    /// </summary>
    public string EffectiveLocationId => _effectiveLocationId ??= SceneIdentity.Resolve(this, LocationId, "loot");
    public LootTableDefinition? Table => LootTableRegistry.Find(TableId);

    public override void _Ready()
    {
        _effectiveLocationId = SceneIdentity.Resolve(this, LocationId, "loot");
    }

    /// <summary>
    /// The first structural problem found (blank id, unknown table, or no entries) returns
    /// immediately as the only warning, because the per-entry checks need a valid table.
    /// </summary>
    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(TableId))
        {
            warnings.Add("TableId is empty. Loot will never spawn here.");
            return warnings.ToArray();
        }

        var table = Table;
        if (table is null)
        {
            warnings.Add($"TableId '{TableId}' is not registered in LootTableRegistry.");
            return warnings.ToArray();
        }

        if (table.Entries is null || table.Entries.Length == 0)
        {
            warnings.Add("Table has no entries.");
            return warnings.ToArray();
        }

        // Null entries and entries with a blank ItemId add nothing to the chance total. For
        // example, chances of 0.6 and 0.7 under IndependentRolls sum to 1.3 and produce the sum
        // warning.
        var seenIds = new HashSet<string>();
        var chanceTotal = 0f;
        foreach (var entry in table.Entries)
        {
            if (entry is null)
                continue;

            var itemId = entry.ItemId;
            if (string.IsNullOrWhiteSpace(itemId))
            {
                warnings.Add("Entry has an empty ItemId; it will be skipped.");
                continue;
            }

            // HashSet.Add returns false on a repeat, so each extra occurrence of an id adds its
            // own warning.
            if (!seenIds.Add(itemId))
                warnings.Add($"Entry '{itemId}' is duplicated; runtime InstanceIds for duplicates depend on source order and may shift if entries are reordered.");

            if (Rule == LootSpawnRule.IndependentRolls)
                chanceTotal += entry.Chance;
        }

        if (Rule == LootSpawnRule.IndependentRolls && chanceTotal > 1f)
        {
            warnings.Add($"Total Chance is {chanceTotal:F2}; independent rolls can still spawn every item — this is allowed but worth a sanity check.");
        }

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        // While the registry is empty, TableId stays a free-text field. Otherwise the registered
        // ids, joined with commas, become an enum dropdown.
        if (property["name"].AsStringName() == PropertyName.TableId && LootTableRegistry.Ids.Count > 0)
        {
            property["hint"] = (int)PropertyHint.Enum;
            property["hint_string"] = string.Join(",", LootTableRegistry.Ids);
        }

        if (Engine.IsEditorHint())
        {
            UpdateConfigurationWarnings();
        }
    }
}
