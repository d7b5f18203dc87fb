/*
 * Builds a random chore list for each innocent, dealing one assignable chore per innocent per
 * round for choresPerPlayer rounds. Shared chores can go to many players but never twice to one,
 * while an exclusive chore leaves the pool once anyone takes it. Sorting by InstanceId first makes
 * the deal depend only on the input order of players and the rng sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;

namespace ButlersMansion.Game.Chores
{
    internal static class ChoreAssignmentStrategy
    {
        public static Dictionary<int, List<string>> BuildForInnocents(
            IEnumerable<ChoreDefinition> choreDefinitions,
            IEnumerable<MatchPlayer> players,
            Func<int, Role> getRole,
            int choresPerPlayer,
            Random rng)
        {
            var result = new Dictionary<int, List<string>>();
            // A zero or negative count returns an empty dictionary, with no entries for anyone.
            if (choresPerPlayer <= 0)
                return result;

            var definitions = choreDefinitions
                .Where(static c => c.IsAssignable)
                .OrderBy(static c => c.InstanceId)
                .ToList();
            if (definitions.Count == 0)
                return result;

            var innocents = players
                .Where(p => getRole(p.PeerId) == Role.Innocent)
                .ToList();
            if (innocents.Count == 0)
                return result;

            // Every innocent gets a list up front, so lookups in the loop below never miss even if
            // the pool runs dry.
            foreach (MatchPlayer innocent in innocents)
                result[innocent.PeerId] = new List<string>();

            var shared = definitions.Where(static c => c.AssignmentPolicy != ChoreAssignmentPolicy.Exclusive).ToList();
            var pendingExclusive = definitions.Where(static c => c.AssignmentPolicy == ChoreAssignmentPolicy.Exclusive).ToList();

            for (int slot = 0; slot < choresPerPlayer; slot++)
            {
                foreach (MatchPlayer innocent in innocents)
                {
                    List<string> alreadyAssigned = result[innocent.PeerId];
                    // Pending exclusive chores need no per-player filter because a picked one is
                    // removed at once.
                    List<ChoreDefinition> candidates = shared
                        .Where(c => !alreadyAssigned.Contains(c.InstanceId))
                        .Concat(pendingExclusive)
                        .ToList();
                    // With 2 innocents, 3 slots, one shared and one exclusive chore: if the first
                    // innocent takes the exclusive chore, they end with two chores and the second
                    // innocent with one.
                    if (candidates.Count == 0)
                        continue;

                    // Each candidate gets a random key and the smallest wins, giving a random
                    // pick.
                    ChoreDefinition picked = candidates.OrderBy(_ => rng.Next()).First();
                    alreadyAssigned.Add(picked.InstanceId);
                    if (picked.AssignmentPolicy == ChoreAssignmentPolicy.Exclusive)
                        pendingExclusive.RemoveAll(c => c.InstanceId == picked.InstanceId);
                }
            }

            return result;
        }
    }
}
