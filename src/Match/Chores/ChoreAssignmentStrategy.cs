/*
 * Deals assignable chores to innocent players over choresPerPlayer rounds, giving each innocent
 * one random pick per round. A shared chore can go to many players but at most once to each. An
 * exclusive chore leaves the pool once anyone picks it. Every innocent gets an entry, even if it
 * ends up empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Game.Chores;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;

namespace ButlersMansion.Match.Chores;

internal static class ChoreAssignmentStrategy
{
    public static Dictionary<int, List<string>> BuildForInnocents(
        IEnumerable<ChoreDefinition> choreDefinitions,
        IEnumerable<MatchPlayer> players,
        Func<int, Role> getRole,
        int choresPerPlayer,
        Random rng)
    {
        var assignments = new Dictionary<int, List<string>>();
        if (choresPerPlayer <= 0)
            return assignments;

        // Sorting by InstanceId fixes the candidate order, so the same inputs and rng sequence
        // give the same assignment.
        var assignable = choreDefinitions.Where(c => c.IsAssignable).OrderBy(c => c.InstanceId).ToList();
        if (assignable.Count == 0)
            return assignments;

        var innocents = players.Where(p => getRole(p.PeerId) == Role.Innocent).ToList();
        if (innocents.Count == 0)
            return assignments;

        foreach (var player in innocents)
            assignments[player.PeerId] = new List<string>();

        var shared = assignable.Where(c => c.AssignmentPolicy != ChoreAssignmentPolicy.Exclusive).ToList();
        var exclusive = assignable.Where(c => c.AssignmentPolicy == ChoreAssignmentPolicy.Exclusive).ToList();

        for (var round = 0; round < choresPerPlayer; round++)
        {
            foreach (var player in innocents)
            {
                var alreadyAssigned = assignments[player.PeerId];
                // Exclusive chores need no already-assigned filter, because a picked one is
                // removed from the pool.
                var candidates = shared.Where(c => !alreadyAssigned.Contains(c.InstanceId))
                    .Concat(exclusive)
                    .ToList();
                // Once the pool runs dry, a player ends up with fewer than choresPerPlayer chores.
                // For example, with two innocents and one shared chore at two per player, each
                // gets it in round 0 and nothing in round 1.
                if (candidates.Count == 0)
                    continue;

                // Each candidate gets a random sort key, and the first one after sorting is the
                // pick.
                var picked = candidates.OrderBy(_ => rng.Next()).First();
                alreadyAssigned.Add(picked.InstanceId);
                if (picked.AssignmentPolicy == ChoreAssignmentPolicy.Exclusive)
                    exclusive.RemoveAll(c => c.InstanceId == picked.InstanceId);
            }
        }
        return assignments;
    }
}
