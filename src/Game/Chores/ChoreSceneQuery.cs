/*
 * Provides scene-tree helpers for chore code: typed searches of a node's descendants, filtering
 * parts by chore id, and typed lookup of a server world object by a source's object id.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Game.Chores;

internal static class ChoreSceneQuery {
    /// <summary>
    /// The root itself is excluded, and only its children and deeper nodes are tested.
    /// </summary>
    public static IEnumerable<TNode> Descendants<TNode>(Node root) where TNode : Node {
        foreach (Node child in WalkDescendants(root)) {
            if (child is TNode node) {
                yield return node;
            }
        }
    }

    public static IEnumerable<TPart> MatchingDescendantParts<TPart>(Node root, string choreId)
        where TPart : Node, IChorePartSource
    {
        foreach (TPart part in Descendants<TPart>(root)) {
            // This is plain string equality, so ids must match exactly, including case and
            // surrounding whitespace.
            if (part.EffectiveChoreId == choreId) {
                yield return part;
            }
        }
    }

    public static bool TryGetServerObject<TServer>(WorldObjects worldObjects, IWorldObjectSource source, out TServer? serverObject)
        where TServer : class, IServerWorldObject
    {
        // An object found under the id but of another type counts as a miss, returning false with
        // a null output.
        if (worldObjects.TryGetServerObject(source.ObjectId, out IServerWorldObject? restored) && restored is TServer typed) {
            serverObject = typed;
            return true;
        }

        serverObject = null;
        return false;
    }

    /// <summary>
    /// Passes straight through to ChoreAuthoringValidation with the same warnings list.
    /// </summary>
    public static void AddDisplayNameFallbackWarning(string displayName, ICollection<string> warnings) {
        ChoreAuthoringValidation.AddDisplayNameFallbackWarning(displayName, warnings);
    }

    private static IEnumerable<Node> WalkDescendants(Node root) {
        foreach (Node child in root.GetChildren()) {
            yield return child;
            foreach (Node descendant in WalkDescendants(child)) {
                yield return descendant;
            }
        }
    }
}
