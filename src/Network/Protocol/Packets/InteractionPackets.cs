/*
 * Defines the MessagePack contracts for interacting with world objects. Begin, end and cancel each
 * name the target by ObjectId. Begin adds a kind byte, an action id and an optional pose. Cancel
 * adds a reason byte. All three report the Reliable flag.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class InteractBeginPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InteractBegin;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string ObjectId { get; set; } = string.Empty;

    /// <summary>
    /// Kind is a bare byte, so the packet itself does nothing to limit its range.
    /// </summary>
    [Key(1)] public byte Kind { get; set; }

    [Key(2)] public string ActionId { get; set; } = string.Empty;

    /// <summary>
    /// The player's pose sample for the action; null when none was sent.
    /// </summary>
    [Key(3)] public PlayerActionTransform? Movement { get; set; }
}

[MessagePackObject]
public class InteractEndPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InteractEnd;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// End carries only the object id, so a receiver must work out which interaction is ending from
    /// that id alone.
    /// </summary>
    [Key(0)] public string ObjectId { get; set; } = string.Empty;
}

[MessagePackObject]
public class InteractCancelPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.InteractCancel;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string ObjectId { get; set; } = string.Empty;

    /// <summary>
    /// Reason is a bare byte with no range check in the packet.
    /// </summary>
    [Key(1)] public byte Reason { get; set; }
}
