/*
 * Bundles chore strings keyed by int peer id, assigned chores as ordered lists and completed ones
 * as collections, plus separate "My" assigned and completed chores.
 */
using System.Collections.Generic;

namespace ButlersMansion.Match.Chores;

internal sealed record ChoreClientAssignmentMirrorState(
	Dictionary<int, IReadOnlyList<string>> AssignedByPeer,
	Dictionary<int, IReadOnlyCollection<string>> CompletedByPeer,
	IReadOnlyList<string> MyAssignedChores,
	IReadOnlyCollection<string> MyCompletedChores);
