using System;
using ButlersMansion.Game.Items;

namespace ButlersMansion.Game.World.Interactions;

/// <summary>
/// What an interactable may ask about the interacting peer: who it is, whether it is alive and
/// which capabilities its equipped item grants. Built per request, never stored.
/// </summary>
public readonly struct InteractionContext
{
    private readonly string[] _capabilities;

    public InteractionContext(int peerId, bool isAlive, string[] capabilities)
    {
        PeerId = peerId;
        IsAlive = isAlive;
        _capabilities = capabilities ?? Array.Empty<string>();
    }

    /// <summary>The interacting peer.</summary>
    public int PeerId { get; }

    /// <summary>Whether the interacting peer is alive.</summary>
    public bool IsAlive { get; }

    /// <summary>
    /// Compares normalized capability names, as <see cref="ItemDefinition.HasCapability"/> does, so
    /// a blank requirement always counts as held.
    /// </summary>
    public bool HasCapability(string capability)
    {
        string? normalized = ItemDefinition.NormalizeCapability(capability);
        return normalized is null
            || Array.IndexOf(_capabilities ?? Array.Empty<string>(), normalized) >= 0;
    }
}
