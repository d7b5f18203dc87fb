/*
 * Keeps, for each peer id, the list of chore ids assigned to it and the set of those it has
 * completed. Assign replaces a peer's list and drops its completions. CreditCompletion marks a
 * finished chore instance against the actor alone or against every peer holding it, depending on
 * the chore's credit policy. BuildPacket copies one peer's state into a packet.
 * AreAllInnocentsCompletedAssigned checks whether every living innocent with chores has finished
 * all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Game.Chores;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Chores;

internal sealed class ChoreAssignmentLedger
{
    /// <summary>
    /// Assign drops blank ids and duplicates, so each list's Count is the number of distinct
    /// chores.
    /// </summary>
    private readonly Dictionary<int, List<string>> _assignedByPeer = new();
    /// <summary>
    /// A peer gets a set here only on its first credited completion, so a missing entry means
    /// nothing is completed.
    /// </summary>
    private readonly Dictionary<int, HashSet<string>> _completedByPeer = new();

    public void Clear()
    {
        _assignedByPeer.Clear();
        _completedByPeer.Clear();
    }

    public IReadOnlyList<string> Assign(int peerId, IEnumerable<string> choreIds)
    {
        // For example, ["a", " ", "a", "b"] becomes ["a", "b"], keeping first-occurrence order.
        var assigned = choreIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        _assignedByPeer[peerId] = assigned;
        // Reassigning discards old completions, so credits from a previous list don't count toward
        // the new one.
        _completedByPeer.Remove(peerId);
        return assigned;
    }

    public void RemovePeer(int peerId)
    {
        _assignedByPeer.Remove(peerId);
        _completedByPeer.Remove(peerId);
    }

    public bool IsAssigned(int peerId, string choreId)
        => _assignedByPeer.TryGetValue(peerId, out var ids) && ids.Contains(choreId);

    public bool IsCompleted(int peerId, string choreId)
        => _completedByPeer.TryGetValue(peerId, out var ids) && ids.Contains(choreId);

    /// <summary>
    /// This scans every peer's list, so its cost grows with the total number of assigned ids.
    /// </summary>
    public bool IsAssignedToOtherPeer(int peerId, string choreId)
        => _assignedByPeer.Any(entry => entry.Key != peerId && entry.Value.Contains(choreId));

    public ChoreAssignmentPacket BuildPacket(int peerId)
    {
        // ToArray copies the stored collections, so later ledger changes don't alter a packet
        // already built.
        var assigned = _assignedByPeer.TryGetValue(peerId, out var ids) ? ids.ToArray() : Array.Empty<string>();
        var completed = _completedByPeer.TryGetValue(peerId, out var done) ? done.ToArray() : Array.Empty<string>();
        return new ChoreAssignmentPacket {Assigned = assigned, Completed = completed};
    }

    public IReadOnlyList<ChoreCreditResult> CreditCompletion(ChoreDefinition definition, int actorPeerId)
    {
        var credited = new List<ChoreCreditResult>();
        var id = definition.InstanceId;
        foreach (var peerId in GetCreditedPeerCandidates(definition, actorPeerId))
        {
            if (!_assignedByPeer.TryGetValue(peerId, out var assigned) || !assigned.Contains(id))
                continue;
            if (!_completedByPeer.TryGetValue(peerId, out var completed))
                _completedByPeer[peerId] = completed = new HashSet<string>();
            // Add returns false when this peer already has the chore completed, so a repeated
            // completion yields no result. The result carries progress, e.g. 2 completed of 3
            // assigned.
            if (completed.Add(id))
                credited.Add(new ChoreCreditResult(peerId, completed.Count, assigned.Count));
        }
        return credited;
    }

    /// <summary>
    /// Dead players and non-innocents are ignored, as are innocents with no chores. Completed ids
    /// outside the assigned list don't affect the result.
    /// </summary>
    public bool AreAllInnocentsCompletedAssigned(IEnumerable<MatchPlayer> players, Func<int, Role> getRole)
    {
        var anyAssigned = false;
        foreach (var player in players)
        {
            if (!player.IsAlive || getRole(player.PeerId) != Role.Innocent)
                continue;
            if (!_assignedByPeer.TryGetValue(player.PeerId, out var assigned) || assigned.Count == 0)
                continue;

            anyAssigned = true;
            if (!_completedByPeer.TryGetValue(player.PeerId, out var completed))
                return false;
            foreach (var choreId in assigned)
            {
                if (!completed.Contains(choreId))
                    return false;
            }
        }
        // This returns false when no living innocent had any chore, so an empty assignment never
        // counts as all done.
        return anyAssigned;
    }

    /// <summary>
    /// This lazy iterator runs inside CreditCompletion's loop, which changes only _completedByPeer,
    /// so enumerating _assignedByPeer here stays valid.
    /// </summary>
    private IEnumerable<int> GetCreditedPeerCandidates(ChoreDefinition definition, int actorPeerId)
    {
        switch (definition.CreditPolicy)
        {
            case ChoreCreditPolicy.AllAssignedPlayers:
                foreach (var (peerId, assigned) in _assignedByPeer)
                {
                    if (assigned.Contains(definition.InstanceId))
                        yield return peerId;
                }
                break;
            default:
                if (_assignedByPeer.TryGetValue(actorPeerId, out var actorAssigned) && actorAssigned.Contains(definition.InstanceId))
                    yield return actorPeerId;
                break;
        }
    }
}
