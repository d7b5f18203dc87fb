using ButlersMansion.Match.Items;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.Items;

/// <summary>
/// Base resource behavior for an item entry. Subclass this to give an item a custom use action (consumption,
/// teleport, transformation, etc.). The default <see cref="ServerUse"/> is a no-op, so any item can be a
/// behavior-less decoration or trigger piece.
/// </summary>
[GlobalClass]
public partial class ItemBehavior : Resource
{
    /// <summary>Whether the player can shift-click this item to trigger its behavior.</summary>
    [Export] public bool CanUse { get; set; }
    /// <summary>
    /// Text shown for the use action; it has no effect unless CanUse is true.
    /// </summary>
    [Export] public string UseLabel { get; set; } = "Use";

    /// <summary>
    /// Server-side use handler. <paramref name="item"/> is the live inventory entry for convenience, but it is
    /// NOT yet persisted back into the player's inventory: a handler that changes it (for example removes
    /// itself, or swaps a component) must mutate the PASSED inventory directly through its methods, which is
    /// what the built-in behaviors do. Returning true tells the inventory the use handled the request and
    /// suppresses pocket placement; it does not itself remove the entry.
    /// </summary>
    public virtual bool ServerUse(InventorySystem inventory, int peerId, InventoryItemEntry item)
        => false;
}
