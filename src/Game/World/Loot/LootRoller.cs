namespace ButlersMansion.Game.World.Loot;

using System;
using System.Collections.Generic;

/// <summary>
/// Pure deterministic loot roll with no Godot references.
/// </summary>
public static class LootRoller
{
    /// <summary>
    /// Roll drops for one container. Identical inputs produce identical,
    /// order-stable output: candidates are processed in ascending ItemId order
    /// (tie-break by ascending Index) and results are returned in that order.
    /// Empty input or all-empty ItemIds yields an empty array (no roll).
    /// </summary>
    public static LootRollResult[] Roll(
        IReadOnlyList<LootRollInput> inputs,
        LootSpawnRule rule,
        float nothingWeight,
        Random rng)
    {
        if (rng == null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        if (inputs == null || inputs.Count == 0)
        {
            return Array.Empty<LootRollResult>();
        }

        var ordered = SelectAndSort(inputs);
        if (ordered.Count == 0)
        {
            return Array.Empty<LootRollResult>();
        }

        // Any rule other than WeightedPickOne falls back to independent rolls.
        return rule == LootSpawnRule.WeightedPickOne
            ? RollWeightedPickOne(ordered, nothingWeight, rng)
            : RollIndependent(ordered, rng);
    }

    // Drop empty IDs, then sort by ascending ItemId (ties by Index) so the
    // roll order — and thus the RNG draw order — is deterministic.
    private static List<LootRollInput> SelectAndSort(IReadOnlyList<LootRollInput> inputs)
    {
        var selected = new List<LootRollInput>(inputs.Count);
        foreach (var candidate in inputs)
        {
            if (string.IsNullOrWhiteSpace(candidate.ItemId))
            {
                continue;
            }

            selected.Add(candidate);
        }

        selected.Sort((a, b) =>
        {
            // Ordinal compare keeps the order culture-independent, so host and clients draw the
            // RNG in the same sequence.
            int byId = string.CompareOrdinal(a.ItemId, b.ItemId);
            return byId != 0 ? byId : a.Index.CompareTo(b.Index);
        });

        return selected;
    }

    // Each candidate rolls independently against its own Chance.
    private static LootRollResult[] RollIndependent(
        List<LootRollInput> ordered,
        Random rng)
    {
        var results = new List<LootRollResult>();
        foreach (var candidate in ordered)
        {
            // NextDouble is in [0, 1): Chance 0 never drops, Chance 1 or more always drops, and
            // every candidate consumes one draw.
            if (rng.NextDouble() < candidate.Chance)
            {
                results.Add(new LootRollResult(candidate.Index, candidate.ItemId));
            }
        }

        return results.ToArray();
    }

    // Classic roulette wheel: total weight = nothingWeight + sum(weights), then
    // a weighted pick. A pick in the "nothing" segment yields an empty array.
    private static LootRollResult[] RollWeightedPickOne(
        List<LootRollInput> ordered,
        float nothingWeight,
        Random rng)
    {
        // Negative or zero nothingWeight adds no "nothing" segment.
        float total = nothingWeight > 0f ? nothingWeight : 0f;
        foreach (var candidate in ordered)
        {
            // Only positive weights count, so zero, negative and NaN weights are all skipped,
            // matching the skip in the pick loop.
            if (candidate.Weight > 0f)
            {
                total += candidate.Weight;
            }
        }

        // No positive weight and no nothing share means no roll and no RNG draw.
        if (total <= 0f)
        {
            return Array.Empty<LootRollResult>();
        }

        // Example: nothingWeight 2, weights 1 and 1 make total 4; a pick in [0,1) or [1,2) takes
        // an item, [2,4) gives nothing.
        double pick = rng.NextDouble() * total;
        double cursor = 0;
        foreach (var candidate in ordered)
        {
            if (!(candidate.Weight > 0f))
            {
                continue;
            }

            cursor += candidate.Weight;
            if (pick < cursor)
            {
                return new[] { new LootRollResult(candidate.Index, candidate.ItemId) };
            }
        }

        // Fell through into the "nothing" segment.
        return Array.Empty<LootRollResult>();
    }
}

public static class LootSeedDeriver
{
    public static int Derive(int roundSeed, string locationId)
    {
        return Fnv1aHash.Combine(roundSeed, locationId);
    }
}

public static class Fnv1aHash
{
    // FNV-1a over the seed's four bytes (low byte first), then the string's UTF-8 bytes.
    private const uint Offset = 2166136261;
    private const uint Prime = 16777619;

    public static int Combine(int seed, string s)
    {
        // Cast to int at the end keeps all 32 bits, so the result may be negative.
        uint hash = Offset;
        uint u = unchecked((uint)seed);
        // Bytes low first; the same seed hashes alike on every platform regardless of endianness.
        for (int i = 0; i < 32; i += 8)
        {
            byte b = (byte)((u >> i) & 0xFF);
            hash = unchecked((hash ^ b) * Prime);
        }

        // Null and empty locationId both hash the seed bytes only, so they give the same value.
        if (!string.IsNullOrEmpty(s))
        {
            foreach (byte byt in System.Text.Encoding.UTF8.GetBytes(s))
            {
                hash = unchecked((hash ^ byt) * Prime);
            }
        }

        return unchecked((int)hash);
    }
}
