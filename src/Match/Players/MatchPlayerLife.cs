using System.Collections.Generic;

namespace ButlersMansion.Match.Players;

/// <summary>
/// Alive and dead views of a roster. Each call builds a new list in roster (join) order, so a
/// later change to the roster is not reflected in a list already returned.
/// </summary>
public static class MatchPlayerLife
{
    public static IReadOnlyList<MatchPlayer> Alive(IReadOnlyList<MatchPlayer> players) => Filter(players, alive: true);

    public static IReadOnlyList<MatchPlayer> Dead(IReadOnlyList<MatchPlayer> players) => Filter(players, alive: false);

    /// <summary>
    /// A peer missing from the roster counts as not alive.
    /// </summary>
    public static bool IsAlive(IReadOnlyList<MatchPlayer> players, int peerId)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].PeerId == peerId)
                return players[i].IsAlive;
        }

        return false;
    }

    private static IReadOnlyList<MatchPlayer> Filter(IReadOnlyList<MatchPlayer> players, bool alive)
    {
        var result = new List<MatchPlayer>(players.Count);
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsAlive == alive)
                result.Add(players[i]);
        }

        return result;
    }
}
