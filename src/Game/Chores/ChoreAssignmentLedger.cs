/*
 * Tracks, per peer id, which chore instance ids a player was given and which of those they have
 * finished. Assign replaces a peer's list and wipes their progress. CreditCompletion marks a
 * finished chore for the peers picked by the chore's credit policy. BuildPacket snapshots both
 * sets for sending. AreAllInnocentsCompletedAssigned reads the same two dictionaries to judge
 * whether living innocents have finished everything assigned to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores
{
    internal sealed class ChoreAssignmentLedger
    {
        private readonly Dictionary<int, List<string>> _assignedByPeer = new();
        /// <summary>
        /// A peer's completed set is created only on first credit, so a missing entry means nothing
        /// is done yet.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> _completedByPeer = new();

        public void Clear()
        {
            _assignedByPeer.Clear();
            _completedByPeer.Clear();
        }

        public IReadOnlyList<string> Assign(int peerId, IEnumerable<string> choreIds)
        {
            // Blank and whitespace ids are dropped and repeats removed, so ["a", " ", "a", "b"] is
            // stored as two ids, a and b.
            var ids = choreIds.Where(static id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            _assignedByPeer[peerId] = ids;
            // Reassigning resets progress, so completions from an earlier list can't count against
            // the new one.
            _completedByPeer.Remove(peerId);
            return ids;
        }

        public void RemovePeer(int peerId)
        {
            _assignedByPeer.Remove(peerId);
            _completedByPeer.Remove(peerId);
        }

        public bool IsAssigned(int peerId, string choreId) =>
            _assignedByPeer.TryGetValue(peerId, out var ids) && ids.Contains(choreId);

        public bool IsCompleted(int peerId, string choreId) =>
            _completedByPeer.TryGetValue(peerId, out var ids) && ids.Contains(choreId);

        /// <summary>
        /// Scans every other peer's list, so cost grows with players times chores.
        /// </summary>
        public bool IsAssignedToOtherPeer(int peerId, string choreId) =>
            _assignedByPeer.Any(entry => entry.Key != peerId && entry.Value.Contains(choreId));

        /// <summary>
        /// An unknown peer gets two empty arrays rather than null; the completed array follows set
        /// enumeration order, not the order chores were finished.
        /// </summary>
        public ChoreAssignmentPacket BuildPacket(int peerId)
        {
            string[] assigned = _assignedByPeer.TryGetValue(peerId, out var ids)
                ? ids.ToArray()
                : Array.Empty<string>();
            string[] completed = _completedByPeer.TryGetValue(peerId, out var completedIds)
                ? completedIds.ToArray()
                : Array.Empty<string>();
            return new ChoreAssignmentPacket { Assigned = assigned, Completed = completed };
        }

        public IReadOnlyList<ChoreCreditResult> CreditCompletion(ChoreDefinition definition, int actorPeerId)
        {
            var results = new List<ChoreCreditResult>();
            string instanceId = definition.InstanceId;

            foreach (int peerId in GetCreditedPeerCandidates(definition, actorPeerId))
            {
                if (!_assignedByPeer.TryGetValue(peerId, out var assigned) || !assigned.Contains(instanceId))
                    continue;

                if (!_completedByPeer.TryGetValue(peerId, out var completed))
                    _completedByPeer[peerId] = completed = new HashSet<string>();

                // Add returns false for an instance already credited, so a repeat completion
                // yields no second result; a result carries done and assigned counts, for example
                // 3 of 5.
                if (completed.Add(instanceId))
                    results.Add(new ChoreCreditResult(peerId, completed.Count, assigned.Count));
            }

            return results;
        }

        /// <summary>
        /// Dead players, non-innocents and innocents with no or empty lists are skipped; if nobody
        /// qualifies the answer is false, so a match with no innocent chores never reads as
        /// finished.
        /// </summary>
        public bool AreAllInnocentsCompletedAssigned(
            IEnumerable<MatchPlayer> players,
            Func<int, Role> getRole)
        {
            bool anyInnocentWithChores = false;
            foreach (var player in players)
            {
                if (!player.IsAlive) continue;
                if (getRole(player.PeerId) != Role.Innocent) continue;
                if (!_assignedByPeer.TryGetValue(player.PeerId, out var assigned)) continue;
                if (assigned.Count == 0) continue;

                anyInnocentWithChores = true;
                // A qualifying innocent with no completed set has finished nothing.
                if (!_completedByPeer.TryGetValue(player.PeerId, out var completed))
                    return false;

                foreach (var assignedId in assigned)
                {
                    if (!completed.Contains(assignedId))
                        return false;
                }
            }

            return anyInnocentWithChores;
        }

        /// <summary>
        /// Under AllAssignedPlayers every peer holding the instance is credited whoever acted;
        /// otherwise only the actor, and only if it is in their list. The iterator walks
        /// _assignedByPeer lazily, so assignments must not change while it is consumed;
        /// CreditCompletion only writes _completedByPeer.
        /// </summary>
        private IEnumerable<int> GetCreditedPeerCandidates(ChoreDefinition definition, int actorPeerId)
        {
            if (definition.CreditPolicy == ChoreCreditPolicy.AllAssignedPlayers)
            {
                foreach (var (peerId, assigned) in _assignedByPeer)
                {
                    if (assigned.Contains(definition.InstanceId))
                        yield return peerId;
                }
                yield break;
            }

            if (_assignedByPeer.TryGetValue(actorPeerId, out var actorAssigned) &&
                actorAssigned.Contains(definition.InstanceId))
            {
                yield return actorPeerId;
            }
        }
    }
}
