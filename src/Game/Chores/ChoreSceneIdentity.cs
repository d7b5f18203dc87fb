/*
 * Picks a chore id for a node in this order: a non-blank explicit id, trimmed; then the nearest
 * ancestor chore source with a non-blank id; then a scene-derived id from SceneIdentity with the
 * "chore" kind.
 */
using Godot;

namespace ButlersMansion.Game.Chores;

internal static class ChoreSceneIdentity {
    public static string ResolveChoreId(Node node, string explicitId) {
        if (!string.IsNullOrWhiteSpace(explicitId)) {
            return explicitId.Trim();
        }

        for (Node? parent = node.GetParent(); parent is not null; parent = parent.GetParent()) {
            // ChoreSourceNode3D answers ChoreId with its resolved effective id, so a part beneath
            // it inherits that id.
            if (parent is IChoreSource source && !string.IsNullOrWhiteSpace(source.ChoreId)) {
                return source.ChoreId;
            }
        }

        return ButlersMansion.Game.World.SceneIdentity.Resolve(node, explicitId, "chore");
    }
}
