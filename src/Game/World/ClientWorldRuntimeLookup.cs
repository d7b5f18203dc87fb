/*
 * Walks from a node up through its ancestors and returns the nearest provider's client world
 * runtime, or null.
 */
using Godot;

namespace ButlersMansion.Game.World;

internal static class ClientWorldRuntimeLookup
{
    public static IClientWorldRuntime? Find(Node? node)
    {
        for (Node? cur = node; cur is not null; cur = cur.GetParent())
        {
            if (cur is IClientWorldRuntimeProvider provider)
                return provider.ClientWorldRuntime;
        }

        return null;
    }
}
