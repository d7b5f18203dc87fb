/*
 * Receives a held item's definition and inventory entry so the item's in-hand state can be
 * applied.
 */
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Items;

public interface IItemHeldView
{
    void ApplyHeldItemState(ItemDefinition definition, InventoryItemEntry item);
}
