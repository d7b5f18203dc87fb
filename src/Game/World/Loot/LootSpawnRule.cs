/*
 * Byte-backed choice between independent rolls and one weighted pick for loot.
 */
namespace ButlersMansion.Game.World.Loot;

public enum LootSpawnRule : byte
{
    IndependentRolls,
    WeightedPickOne,
}
