using Godot;

namespace ButlersMansion.Game.World.Interactions;

/// <summary>
/// Resolves the first client interaction runtime in a node's ancestor chain.
/// </summary>
internal static class ClientInteractionRuntimeLookup
{
    public static IClientInteractionRuntime? Find(Node? node)
    {
        // The starting node itself is checked before its ancestors.
        var current = node;
        while (current is not null)
        {
            if (current is IClientInteractionRuntimeProvider provider)
            {
                return provider.ClientInteractionRuntime;
            }

            // Ends at the scene root, whose parent is null; a detached node yields null.
            current = current.GetParent();
        }

        return null;
    }
}
