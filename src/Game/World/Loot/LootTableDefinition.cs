/*
 * Records holding a loot table's id, its NothingWeight and its item entries.
 */
namespace ButlersMansion.Game.World.Loot;

public sealed record LootTableDefinition(string TableId, float NothingWeight, LootEntryDefinition[] Entries);

public sealed record LootEntryDefinition(string ItemId, float Chance, float Weight);
