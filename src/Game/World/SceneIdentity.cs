/*
 * Builds an identifier for a scene node. A non-blank explicit id wins after trimming. Otherwise
 * the node's path below its nearest ancestor named "World" is lowercased, reduced to underscores
 * and prefixed.
 */
using System.Globalization;
using System.Text;
using Godot;

namespace ButlersMansion.Game.World;

internal static class SceneIdentity
{
    public static string Resolve(Node node, string explicitId, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(explicitId))
            return explicitId.Trim();

        var normalizedPath = Normalize(GetPathRelativeToWorld(node));
        // For example, with prefix "world_object", the path "Rooms/Kitchen Door" becomes
        // "rooms_kitchen_door" and the result is "world_object_rooms_kitchen_door".
        return !string.IsNullOrEmpty(normalizedPath) ? $"{prefix}_{normalizedPath}" : $"{prefix}_unnamed";
    }

    private static string GetPathRelativeToWorld(Node node)
    {
        var worldRoot = FindWorldRoot(node);
        // With no World ancestor, or when the node itself is named World, only the node's own name
        // is used.
        return worldRoot is not null && worldRoot != node
            ? worldRoot.GetPathTo(node).ToString()
            : node.Name;
    }

    private static Node FindWorldRoot(Node node)
    {
        for (var current = node; current is not null; current = current.GetParent())
        {
            if (current.Name == "World")
                return current;
        }

        return null;
    }

    private static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        var lastWasSeparator = false;

        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLower(ch, CultureInfo.InvariantCulture));
                lastWasSeparator = false;
                continue;
            }

            // A run of non-alphanumeric characters collapses to one underscore, and the final trim
            // drops any underscore at either end.
            if (lastWasSeparator)
                continue;

            builder.Append('_');
            lastWasSeparator = true;
        }

        return builder.ToString().Trim('_');
    }
}
