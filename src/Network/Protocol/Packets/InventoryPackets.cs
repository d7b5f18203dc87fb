using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

/// <summary>
/// The defaults describe an item lying in the world: owner -1, no slot, and IsInWorld true.
/// </summary>
[MessagePackObject]
public class InventoryItemEntry
{
    [Key(0)] public string InstanceId { get; set; } = string.Empty;
    [Key(1)] public string DefinitionId { get; set; } = string.Empty;
    [Key(2)] public string WorldObjectId { get; set; } = string.Empty;

    [Key(3)] public int OwnerPeerId { get; set; } = -1;   // who holds it now (-1 = world)
    [Key(4)] public int SlotIndex { get; set; } = -1;     // hotbar/backpack slot
    [Key(5)] public bool IsInWorld { get; set; } = true;  // true if sitting on map
    [Key(6)] public bool IsActive { get; set; }

    /// <summary>
    /// Each vector is sent as separate per-axis floats; MessagePack has no built-in formatter for
    /// Godot vector types.
    /// </summary>
    [Key(7)] public float X { get; set; }
    [Key(8)] public float Y { get; set; }
    [Key(9)] public float Z { get; set; }
    [Key(10)] public float VelocityX { get; set; }
    [Key(11)] public float VelocityY { get; set; }
    [Key(12)] public float VelocityZ { get; set; }
    [Key(13)] public float RotationX { get; set; }
    [Key(14)] public float RotationY { get; set; }
    [Key(15)] public float RotationZ { get; set; }
    [Key(16)] public float AngularVelocityX { get; set; }
    [Key(17)] public float AngularVelocityY { get; set; }
    [Key(18)] public float AngularVelocityZ { get; set; }
    [Key(19)] public bool IsSimulating { get; set; }
    [Key(20)] public string WorldScenePath { get; set; } = string.Empty;
}

[MessagePackObject]
public class PlayerInventoryEntry
{
    [Key(0)] public int PeerId { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a player with no slots serializes as an empty array, not
    /// null.
    /// </summary>
    [Key(1)] public string[] Slots { get; set; } = Array.Empty<string>();
    [Key(2)] public int EquippedSlot { get; set; } = -1;  // hand-held slot index (-1 = holding nothing)
}

[MessagePackObject]
public class InventoryStatePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InventoryState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The full state; the receiver replaces all its inventories and items with these.
    /// </summary>
    [Key(0)]
    public PlayerInventoryEntry[] Inventories { get; set; } = Array.Empty<PlayerInventoryEntry>();

    [Key(1)]
    public InventoryItemEntry[] Items { get; set; } = Array.Empty<InventoryItemEntry>();
}

[MessagePackObject]
public class InventoryEquipRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InventoryEquipRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Checked against the slot count on the server before use.
    /// </summary>
    [Key(0)]
    public int SlotIndex { get; set; }
}

/// <summary>
/// Carries no fields; the id alone asks to drop the equipped item.
/// </summary>
[MessagePackObject]
public class InventoryDropRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InventoryDropRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;
}

/// <summary>
/// Carries no fields; the id alone asks to use the equipped item.
/// </summary>
[MessagePackObject]
public class InventoryUseRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InventoryUseRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;
}
