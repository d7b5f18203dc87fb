using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Actions;
using ButlersMansion.Network.Protocol;
using Godot;
using WorldObjects = ButlersMansion.Match.World.WorldObjects;

namespace ButlersMansion.Game.Items;

/// <summary>
/// Server-side counterpart of an <see cref="ItemWorldObject"/>: a tap picks the item up into the
/// peer's inventory. The item's pose and owner travel in the inventory state, so this object sends
/// no state of its own.
/// </summary>
public sealed class ServerWorldItem : IServerWorldObject, IInteractableTap
{
    public string Id { get; }
    public Vector3 Position { get; }

    /// <summary>Null when the scene node has no definition; such an item offers no pickup.</summary>
    public ItemDefinition? Definition { get; }

    public ServerWorldItem(string id, ItemDefinition? definition, Vector3 position)
    {
        Id = id;
        Definition = definition;
        Position = position;
    }

    /// <summary>
    /// Offered to living peers only. A full inventory or an item already taken is refused by the
    /// inventory itself when the tap arrives.
    /// </summary>
    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive || Definition == null)
            return null;

        return InteractionDescriptor.Tap($"Pick up {Definition.EffectiveDisplayName}");
    }

    void IInteractableTap.OnTap(int peerId, WorldObjects hub) => OnTap(peerId, hub);

    public void OnTap(int peerId, IServerWorldRuntime hub)
    {
        GameplayActionResult result = hub.ServerTryPickupWorldItemAction(peerId, Id);
        hub.ReportActionResult(peerId, result);
        if (!result.Succeeded)
            Log.Warn("World", $"Peer {peerId} pickup of '{Id}' rejected: {result.BlockReason}");
    }

    /// <summary>
    /// Null because the inventory replicates the item.
    /// </summary>
    public IPacket? BuildStatePacket() => null;
}
