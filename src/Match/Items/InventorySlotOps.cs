/*
 * Keeps a player's inventory slot array at the expected length and makes independent copies of
 * inventory records. FirstFreeSlot and FirstOccupiedSlot call NormalizeSlots first, so the array
 * is never indexed past its length up to slotCount. The copies turn null slot strings into empty
 * strings.
 */
using System;
using System.Linq;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Items;

internal static class InventorySlotOps
{
    public static int FirstFreeSlot(PlayerInventoryEntry inventory, int slotCount)
    {
        NormalizeSlots(inventory, slotCount);
        // Returns the lowest slot that is null or empty, or -1 when all slots are filled or
        // slotCount is zero.
        for (var i = 0; i < slotCount; i++)
            if (string.IsNullOrEmpty(inventory.Slots[i]))
                return i;
        return -1;
    }

    public static int FirstOccupiedSlot(PlayerInventoryEntry inventory, int slotCount)
    {
        NormalizeSlots(inventory, slotCount);
        for (var i = 0; i < slotCount; i++)
            if (!string.IsNullOrEmpty(inventory.Slots[i]))
                return i;
        return -1;
    }

    public static void NormalizeSlots(PlayerInventoryEntry inventory, int slotCount)
    {
        // When the length already matches, the array is left untouched, null entries included; the
        // searches treat null and empty alike.
        if (inventory.Slots.Length == slotCount)
            return;

        // Growing leaves the new slots null, e.g. length 3 to 5 leaves slots 3 and 4 null;
        // shrinking drops the trailing slots' contents.
        var slots = new string[slotCount];
        for (var i = 0; i < Math.Min(slotCount, inventory.Slots.Length); i++)
            slots[i] = inventory.Slots[i] ?? string.Empty;

        inventory.Slots = slots;
        // An equipped index past the new length is reset to -1 so it can't point outside the
        // array.
        if (inventory.EquippedSlot >= slotCount)
            inventory.EquippedSlot = -1;
    }

    public static InventoryItemEntry CopyItem(InventoryItemEntry item) =>
        new()
        {
            InstanceId = item.InstanceId,
            DefinitionId = item.DefinitionId,
            WorldObjectId = item.WorldObjectId,
            OwnerPeerId = item.OwnerPeerId,
            SlotIndex = item.SlotIndex,
            IsInWorld = item.IsInWorld,
            IsActive = item.IsActive,
            X = item.X,
            Y = item.Y,
            Z = item.Z,
            VelocityX = item.VelocityX,
            VelocityY = item.VelocityY,
            VelocityZ = item.VelocityZ,
            RotationX = item.RotationX,
            RotationY = item.RotationY,
            RotationZ = item.RotationZ,
            AngularVelocityX = item.AngularVelocityX,
            AngularVelocityY = item.AngularVelocityY,
            AngularVelocityZ = item.AngularVelocityZ,
            IsSimulating = item.IsSimulating,
            WorldScenePath = item.WorldScenePath
        };

    /// <summary>
    /// Slots are projected into a new array, so editing the copy's slots leaves the original
    /// untouched.
    /// </summary>
    public static PlayerInventoryEntry CopyInventory(PlayerInventoryEntry inventory) =>
        new()
        {
            PeerId = inventory.PeerId,
            Slots = inventory.Slots.Select(s => s ?? string.Empty).ToArray(),
            EquippedSlot = inventory.EquippedSlot
        };
}
