/*
 * Builds per-peer lookups of assigned and completed chore names from snapshot entries, and picks
 * out the local peer's two lists from them. Null inputs count as empty. When a peer appears more
 * than once, its last entry wins.
 */
using System;
using System.Collections.Generic;

namespace ButlersMansion.Match.Chores;

/// <summary>
/// Client-side copy of server snapshot assignments for HUD/completion mirrors only.
/// This must never become the authoritative assignment model.
/// </summary>
internal static class ChoreClientAssignmentMirror
{
    public static ChoreClientAssignmentMirrorState Build(
        IEnumerable<ChoreSystem.PeerChoreEntry>? assignments,
        IEnumerable<ChoreSystem.PeerChoreEntry>? completions,
        int localPeerId)
    {
        var assignmentsByPeer = new Dictionary<int, IReadOnlyList<string>>();
        var completionsByPeer = new Dictionary<int, IReadOnlyCollection<string>>();

        foreach (var entry in assignments ?? Array.Empty<ChoreSystem.PeerChoreEntry>())
        {
            // The peer's chore list is stored without copying. A null list becomes an empty array,
            // so readers never see null.
            assignmentsByPeer[entry.PeerId] = entry.Chores ?? Array.Empty<string>();
        }

        foreach (var entry in completions ?? Array.Empty<ChoreSystem.PeerChoreEntry>())
        {
            // Completions go into a set, so repeated names collapse to one and membership lookups
            // are direct.
            completionsByPeer[entry.PeerId] = new HashSet<string>(entry.Chores ?? Array.Empty<string>());
        }

        // A local peer with no entry gets empty arrays instead of null for both assignments and
        // completions.
        var localAssignments = assignmentsByPeer.TryGetValue(localPeerId, out var chores)
            ? chores
            : Array.Empty<string>();
        var localCompleted = completionsByPeer.TryGetValue(localPeerId, out var completed)
            ? completed
            : Array.Empty<string>();

        return new ChoreClientAssignmentMirrorState(
            assignmentsByPeer,
            completionsByPeer,
            localAssignments,
            localCompleted);
    }
}
