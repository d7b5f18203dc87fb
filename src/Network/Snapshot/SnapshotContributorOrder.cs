/*
 * Checks a set of snapshot contributors against the fixed list of core keys. It reports core keys
 * that no contributor supplies and keys supplied more than once. Validate makes one pass over the
 * contributors to collect keys, then one pass over CoreSnapshotKeys to find gaps, and packs both
 * lists into a SnapshotContributorValidation.
 */
using System.Collections.Generic;
using ButlersMansion.Sessions;

namespace ButlersMansion.Network.Snapshot;

/// <summary>
/// Registration order for core in-match snapshot contributors.
/// </summary>
public static class SnapshotContributorOrder
{
    public const int MatchScene = 5;
    public const int ServerInfo = 7;
    public const int MatchPlayers = 10;
    public const int Transforms = 20;
    public const int WorldObjects = 30;
    public const int Inventory = 35;
    public const int Chores = 40;
    public const int RoundRules = 50;
    public const int MatchPhase = 60;

    public static readonly string[] CoreSnapshotKeys =
    {
        "match_scene",
        "server_info",
        "match_players",
        "transforms",
        "world_objects",
        "inventory",
        "chores",
        "round_rules",
        "match_phase"
    };

    public static SnapshotContributorValidation Validate(
        IEnumerable<ISnapshotContributor> contributors
    )
    {
        var registeredKeys = new HashSet<string>();
        var duplicateKeys = new HashSet<string>();

        foreach (var contributor in contributors)
        {
            // A null or blank key goes into the duplicate list as an empty string, so even a
            // single blank key makes the result invalid.
            if (string.IsNullOrWhiteSpace(contributor.SnapshotKey))
            {
                duplicateKeys.Add(string.Empty);
                continue;
            }

            // HashSet.Add returns false on a repeat, so a key registered three times still appears
            // only once among the duplicates.
            if (!registeredKeys.Add(contributor.SnapshotKey))
                duplicateKeys.Add(contributor.SnapshotKey);
        }

        var missingKeys = new List<string>();
        foreach (var key in CoreSnapshotKeys)
        {
            if (!registeredKeys.Contains(key))
                missingKeys.Add(key);
        }

        return new SnapshotContributorValidation(
            missingKeys.ToArray(),
            ToArray(duplicateKeys)
        );
    }

    private static string[] ToArray(HashSet<string> values)
    {
        var array = new string[values.Count];
        values.CopyTo(array);
        return array;
    }
}
