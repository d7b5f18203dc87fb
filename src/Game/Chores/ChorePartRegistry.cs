/*
 * Indexes the chore parts found in a scene tree by the chore id each part reports, so chore nodes
 * can find their parts by type and map a scene source to its server-side world object. FromScene
 * builds the index once from a root node. The Empty instance has no parts and no world objects, so
 * every lookup on it finds nothing.
 */
using System.Collections.Generic;
using ButlersMansion.Match.World;
using ButlersMansion.Game.World;
using Godot;

namespace ButlersMansion.Game.Chores;

public sealed class ChorePartRegistry {
    public static readonly ChorePartRegistry Empty = new(null);

    private readonly WorldObjects? _worldObjects;
    /// <summary>
    /// Each list keeps tree-walk order, so the parts of one chore come back in pre-order from the
    /// root.
    /// </summary>
    private readonly Dictionary<string, List<IChorePartSource>> _partsByChore = new();

    private ChorePartRegistry(WorldObjects? worldObjects) {
        _worldObjects = worldObjects;
    }

    public static ChorePartRegistry FromScene(Node root, WorldObjects worldObjects) {
        ChorePartRegistry registry = new(worldObjects);
        foreach (Node node in WalkTree(root)) {
            // Nodes whose effective chore id is null, empty or whitespace are left out of the
            // index entirely.
            if (node is not IChorePartSource part || string.IsNullOrWhiteSpace(part.EffectiveChoreId)) {
                continue;
            }

            if (!registry._partsByChore.TryGetValue(part.EffectiveChoreId, out List<IChorePartSource>? parts)) {
                registry._partsByChore[part.EffectiveChoreId] = parts = [];
            }

            parts.Add(part);
		}

		return registry;
	}

	public IEnumerable<TPart> FindParts<TPart>(string choreId) where TPart : Node, IChorePartSource {
		// An unknown chore id yields an empty sequence rather than throwing.
		if (!_partsByChore.TryGetValue(choreId, out List<IChorePartSource>? parts)) {
			yield break;
		}

        foreach (IChorePartSource part in parts) {
            if (part is TPart typedPart) {
                yield return typedPart;
            }
        }
    }

    public bool TryGetServerObject<TServer>(IWorldObjectSource source, out TServer? serverObject)
        where TServer : class, IServerWorldObject
    {
        if (_worldObjects is not null) {
            return ChoreSceneQuery.TryGetServerObject(_worldObjects, source, out serverObject);
        }

        serverObject = null;
        return false;
    }

    /// <summary>
    /// This pre-order walk includes the root itself, unlike ChoreSceneQuery.Descendants.
    /// </summary>
    private static IEnumerable<Node> WalkTree(Node root) {
        yield return root;
        foreach (Node child in root.GetChildren()) {
            foreach (Node descendant in WalkTree(child)) {
                yield return descendant;
            }
        }
    }
}
