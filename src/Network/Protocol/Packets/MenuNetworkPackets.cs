/*
 * Defines the MessagePack payloads for chat, gameplay action outcomes, rejected interactions and
 * map selection. Each class reports its PacketId and a Reliable flag through explicit IPacket
 * members, so those values are reached only through an IPacket reference and are not serialized.
 * The Key numbers fix each field's position in the serialized form, so renumbering or reusing one
 * changes the layout that both ends must share.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class ChatSendRequestPacket : IPacket
{
    PacketId IPacket.Id => PacketId.ChatSendRequest;
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Length limit exposed as a constant; nothing in this class checks Body against it.
    /// </summary>
    public const int MaxBodyLength = 240;

    [Key(0)] public string Body { get; set; } = string.Empty;
}

[MessagePackObject]
public class ChatMessagePacket : IPacket
{
    PacketId IPacket.Id => PacketId.ChatMessage;
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Values meant for the byte Kind field; the property itself accepts any byte.
    /// </summary>
    public const byte KindSystem       = 0;
    public const byte KindPlayer       = 1;
    public const byte KindAnnouncement = 2;

    /// <summary>
    /// Values meant for the byte Channel field, which is serialized last at key 5.
    /// </summary>
    public const byte ChannelAll  = 0;
    public const byte ChannelDead = 1;

    [Key(0)] public byte   Kind             { get; set; }
    [Key(1)] public int    SenderPeerId     { get; set; }
    [Key(2)] public string SenderName       { get; set; } = string.Empty;
    [Key(3)] public string Body             { get; set; } = string.Empty;
    [Key(4)] public long   ServerTimestampUnixMs { get; set; }
    [Key(5)] public byte   Channel          { get; set; }
}

[MessagePackObject]
public class GameplayActionResultPacket : IPacket
{
    PacketId IPacket.Id => PacketId.GameplayActionResult;
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// BlockReason and Effects travel as plain ints, so their meaning is decided by whoever reads
    /// them.
    /// </summary>
    [Key(0)] public string ActionId    { get; set; } = string.Empty;
    [Key(1)] public bool   Succeeded   { get; set; }
    [Key(2)] public int    BlockReason { get; set; }
    [Key(3)] public int    Effects     { get; set; }
    [Key(4)] public string Message     { get; set; } = string.Empty;
}

[MessagePackObject]
public class InteractRejectedPacket : IPacket
{
    PacketId IPacket.Id => PacketId.InteractRejected;
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string ObjectId { get; set; } = string.Empty;
    [Key(1)] public byte   Kind { get; set; }
    [Key(2)] public string ActionId { get; set; } = string.Empty;
    [Key(3)] public InteractionRejectReason Reason { get; set; }    [Key(4)] public uint MovementSequence { get; set; }
    [Key(5)] public string MovementResolutionPath { get; set; } = string.Empty;
    [Key(6)] public string MovementRejectionReason { get; set; } = string.Empty;
}

[MessagePackObject]
public class SelectMapRequestPacket : IPacket
{
    PacketId IPacket.Id => PacketId.SelectMapRequest;
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string MapId { get; set; } = string.Empty;
}
