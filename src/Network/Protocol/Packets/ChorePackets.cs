/*
 * Defines the MessagePack wire contracts for chores. A state packet carries one chore's
 * completion, progress, per-step entries and an opaque byte payload. An assignment packet lists
 * assigned and completed chore ids. Both report the Reliable flag.
 */
using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class ChoreStepStateEntry
{
    [Key(0)] public string Key { get; set; } = string.Empty;
    [Key(1)] public bool IsComplete { get; set; }
    [Key(2)] public float Progress01 { get; set; }
}

[MessagePackObject]
public class ChoreStatePacket : IChoreStatePacket, IPacket
{
    /// <summary>
    /// Id and Flag are explicit interface members that the serializer ignores, so the packet class,
    /// not the payload, decides them.
    /// </summary>
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ChoreState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string ChoreId { get; set; } = string.Empty;
    [Key(1)] public bool IsComplete { get; set; }
    [Key(2)] public float Progress01 { get; set; }

    /// <summary>
    /// Steps and CustomPayload default to empty arrays, so a freshly built packet has no null
    /// collections.
    /// </summary>
    [Key(3)] public ChoreStepStateEntry[] Steps { get; set; } = Array.Empty<ChoreStepStateEntry>();
    [Key(4)] public byte[] CustomPayload { get; set; } = Array.Empty<byte>();
}

[MessagePackObject]
public class ChoreAssignmentPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ChoreAssignment;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)] public string[] Assigned { get; set; } = Array.Empty<string>();
    [Key(1)] public string[] Completed { get; set; } = Array.Empty<string>();
}
