/*
 * Walks from a node up through its ancestors and returns the nearest provider's audio runtime, or
 * null.
 */
using Godot;

namespace ButlersMansion.Game.Audio;

internal static class AudioRuntimeLookup
{
    public static IAudioRuntime? Find(Node? node)
    {
        for (Node? cur = node; cur is not null; cur = cur.GetParent())
        {
            if (cur is IAudioRuntimeProvider provider)
                return provider.AudioRuntime;
        }

        return null;
    }
}
