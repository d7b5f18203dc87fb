using System.Collections.Generic;

namespace ButlersMansion.Match.Rules.Policy
{
    /// <summary>
    /// The locked-vote tally. Resolves the votes dictionary to a single target.
    /// Votes for the skip sentinel are not counted; ties fall back to Skip.
    /// Disconnected peers' votes can be removed before the tally (see
    /// <see cref="RemoveDisconnectedPeerVotes"/>).
    /// </summary>
    public static class VoteTally
    {
        /// <summary>
        /// Resolves a vote dictionary to the target peer id with the most votes.
        /// Ties go to <paramref name="skipSentinel"/> (Skip). Empty dictionary
        /// also returns the skip sentinel.
        /// </summary>
        public static int Resolve(IReadOnlyDictionary<int, int> votes, int skipSentinel)
        {
            var counts = new Dictionary<int, int>();
            foreach (var (voter, target) in votes)
            {
                // Skip votes are never counted, so they can neither win nor create a tie.
                if (target == skipSentinel) continue;
                counts[target] = counts.GetValueOrDefault(target) + 1;
            }

            // An empty dictionary or one holding only skip votes ends here with Skip.
            if (counts.Count == 0)
                return skipSentinel;

            // Find max count and detect tie.
            int bestCount = -1;
            int bestTarget = skipSentinel;
            bool tied = false;
            foreach (var (target, count) in counts)
            {
                // Any higher count clears the tie flag, so only a tie at the top count forces
                // Skip. For example, {A:2, B:2, C:3} resolves to C in any order, while {A:2, B:2}
                // resolves to Skip.
                if (count > bestCount)
                {
                    bestCount = count;
                    bestTarget = target;
                    tied = false;
                }
                else if (count == bestCount)
                {
                    tied = true;
                }
            }

            return tied ? skipSentinel : bestTarget;
        }

        /// <summary>
        /// Removes a disconnected peer from the vote dictionary — both as a
        /// voter (their own vote off) and as a target (every vote cast for
        /// them is dropped). Returns true if any entry was removed.
        /// </summary>
        public static bool RemoveDisconnectedPeerVotes(IDictionary<int, int> votes, int peerId)
        {
            // The peer's own vote goes first, so its entry is already gone when the loop below
            // looks for votes cast for it.
            bool changed = votes.Remove(peerId);

            // Matching voters are collected first because removing dictionary entries while
            // enumerating it throws.
            List<int>? votersToRemove = null;
            foreach (var (voter, target) in votes)
            {
                if (target == peerId)
                {
                    votersToRemove ??= new List<int>();
                    votersToRemove.Add(voter);
                }
            }

            if (votersToRemove != null)
            {
                foreach (var voter in votersToRemove)
                    changed |= votes.Remove(voter);
            }

            return changed;
        }
    }
}
