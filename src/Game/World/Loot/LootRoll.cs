namespace ButlersMansion.Game.World.Loot;

/// <summary>
/// A rolled loot result; equality compares both Index and ItemId by value.
/// </summary>
public readonly record struct LootRollResult(int Index, string ItemId);

/// <summary>A loot roll input: one entry of the shared
/// <c>rolls</c> table (the per-entry <c>Index</c>, <c>ItemId</c>, independent <c>Chance</c> and <c>Weight</c>).</summary>
public readonly record struct LootRollInput(int Index, string ItemId, float Chance, float Weight);
