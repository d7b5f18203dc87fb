using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Core;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Items;
using ButlersMansion.Game.World.Loot;
using ButlersMansion.Match.Items;

namespace ButlersMansion.Match.Loot;

/// <summary>
/// Server-side loot spawn orchestrator.
///
/// Location nodes are discovered with <see cref="RegisterFromScene"/>;
/// <see cref="ResetForSceneSwap"/> clears them so they can be re-resolved
/// from a new scene root.
///
/// Determinism:
/// per-location RNG is derived via <c>LootSeedDeriver.Derive</c> from the
/// round seed + stable location id. Same seed + same locations = same loot.
///
/// Item instance ids: deterministic
/// <c>loot:{locationId}:{rollIndex}:{itemId}</c>. No timestamps, no random
/// GUIDs, so re-running the same roll on the same seed produces the same
/// instance ids.
/// </summary>
public partial class LootSpawnSystem : MatchSystem, IMatchSceneResettable
{
	private readonly Dictionary<string, LootSpawnLocation?> _locations = new();
	private bool _isServer;

	public int SceneResetOrder => MatchLifecycleResetOrder.SceneLootSpawns;

	public override void _Ready()
	{
		_isServer = Services.Transport.IsServer;
	}

	/// <summary>
	/// Walks <paramref name="root"/> for any <see cref="LootSpawnLocation"/>
	/// nodes. Idempotent; duplicate ids are logged and skipped (first-wins).
	/// </summary>
	public void RegisterFromScene(Node root)
	{
		// Re-read here as well as in _Ready, so a scene registered later sees the current
		// transport role.
		_isServer = Services.Transport.IsServer;
		// Clears before walking, so calling this again on the same or a new root rebuilds the set
		// instead of merging.
		_locations.Clear();

		int registered = 0;
		HashSet<string> seen = [];

		foreach (Node node in root.WalkTree())
		{
			if (node is not LootSpawnLocation location)
			{
				continue;
			}
			string id = location.EffectiveLocationId;
			if (string.IsNullOrWhiteSpace(id))
			{
				Log.Warn("Loot", $"Spawn location at '{node.GetPath()}' has no LocationId; skipping");
				continue;
			}
			// First-wins by tree walk order; a later node with the same id never replaces the
			// earlier one.
			if (!seen.Add(id))
			{
				Log.Warn("Loot", $"Duplicate LocationId '{id}' at '{node.GetPath()}'; keeping the first");
				continue;
			}
			// Checked after the duplicate test, so a table-less first node still claims its id and
			// a later duplicate with a table is dropped.
			if (location.Table is null)
			{
				Log.Warn("Loot", $"Spawn location '{id}' has no Table assigned; skipping");
				continue;
			}
			_locations[id] = location;
			registered++;
		}

		if (_isServer)
		{
			Log.Info("Loot", $"Registered {registered} loot spawn location(s) from scene");
		}
	}

	public void ResetForSceneSwap()
	{
		_locations.Clear();
	}

	public void ServerSpawnForRound()
	{
		if (!_isServer)
		{
			return;
		}
		if (_locations.Count == 0)
		{
			// No scene-time loot authored for this map; nothing to do.
			return;
		}

		Match match = Match;
		InventorySystem inventory = match.Inventory;
		ItemCatalog? catalog = inventory.Catalog;
		if (catalog is null)
		{
			Log.Warn("Loot", "Cannot spawn loot: ItemCatalog is not loaded");
			return;
		}

		int seed = match.RoundSeed;
		int spawnedTotal = 0;
		int locationsRolled = 0;

		// Iterate locations in ordinal id order so the deterministic
		// (seed, locationId) RNG produces identical output across runs.
		IEnumerable<string> orderedIds = OrderedLocationIds();

		foreach (string locationId in orderedIds)
		{
			LootSpawnLocation? location = _locations[locationId];
			// Entries can go stale after registration if their node was freed, so validity is
			// checked per round.
			if (location is null || !GodotObject.IsInstanceValid(location))
			{
				continue;
			}
			LootTableDefinition? table = location.Table;
			if (table is null || table.Entries.Length == 0)
			{
				continue;
			}

			List<LootRollInput> inputs = BuildInputs(table.Entries);
			if (inputs.Count == 0)
			{
				continue;
			}

			// Each location gets its own RNG from the round seed and its id, so adding or removing
			// another location does not shift this one's rolls.
			int derivedSeed = LootSeedDeriver.Derive(seed, locationId);
			Random rng = new(derivedSeed);
			LootRollResult[] rolls = LootRoller.Roll(inputs, location.Rule, table.NothingWeight, rng);
			locationsRolled++;

			foreach (LootRollResult rolled in rolls)
			{
				if (!catalog.TryGet(rolled.ItemId, out ItemCatalogEntry entry))
				{
					Log.Warn("Loot", $"Location '{locationId}': item '{rolled.ItemId}' not in catalog");
					continue;
				}
				if (!entry.IsLootable)
				{
					Log.Warn("Loot", $"Location '{locationId}': item '{rolled.ItemId}' is not lootable; skipping");
					continue;
				}
				if (entry.WorldScene is null)
				{
					Log.Warn("Loot", $"Location '{locationId}': item '{rolled.ItemId}' has no WorldScene; skipping");
					continue;
				}

				// Deterministic instance ids: location + roll index + item id
				string instanceId = $"loot:{locationId}:{rolled.Index}:{rolled.ItemId}";
				string networkId = inventory.ServerSpawnRuntimeItem(
					entry,
					instanceId,
					location,
					location.GlobalPosition,
					location.GlobalRotation);

				// An empty network id is taken to mean the spawn did not happen and is left out of
				// the count.
				if (!string.IsNullOrEmpty(networkId))
				{
					spawnedTotal++;
				}
			}
		}

		// Per-round summary at Info — fires once per round.
		Log.Info("Loot", $"Round seed={seed}: spawned {spawnedTotal} item(s) across {locationsRolled} location(s)");
	}

	/// <summary>
	/// Returns the registered location ids sorted ordinally so seed-derived
	/// RNG is stable across runs.
	/// </summary>
	private IEnumerable<string> OrderedLocationIds()
	{
		var ids = new List<string>(_locations.Keys);
		// Ordinal sort gives the same order on every machine and culture; dictionary key order is
		// not relied on.
		ids.Sort(StringComparer.Ordinal);
		return ids;
	}

	/// <summary>
	/// Translate authored entries to roller input, indexed by their position
	/// in the entries array.
	/// </summary>
	private static List<LootRollInput> BuildInputs(LootEntryDefinition[] entries)
	{
		// The index is the entry's position in the authored array, so reordering entries in a
		// table changes roll indices and instance ids.
		var inputs = new List<LootRollInput>(entries.Length);
		for (int i = 0; i < entries.Length; i++)
		{
			LootEntryDefinition entry = entries[i];
			inputs.Add(new LootRollInput(i, entry.ItemId, entry.Chance, entry.Weight));
		}
		return inputs;
	}
}
