/*
 * Receives an item's definition and inventory entry so the item's state in the world can be
 * applied.
 */
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Items;

public interface IItemWorldView
{
    void ApplyWorldItemState(ItemDefinition definition, InventoryItemEntry item);
}
