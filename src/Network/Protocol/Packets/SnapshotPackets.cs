using System.Collections.Generic;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class WorldSnapshotPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.WorldSnapshot;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// One entry per snapshot contributor, keyed by its SnapshotKey; each value is that
    /// contributor's own serialized state.
    /// </summary>
    [Key(0)]
    public Dictionary<string, byte[]> Subsystems { get; set; } = new();
}

/// <summary>
/// One piece of a snapshot split across several packets; SnapshotChunkReassembler joins the
/// payloads in ChunkIndex order once all ChunkCount pieces of a SnapshotId have arrived.
/// </summary>
[MessagePackObject]
public class SnapshotChunkPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.SnapshotChunk;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// 0 is reserved and rejected by the reassembler.
    /// </summary>
    [Key(0)]
    public uint SnapshotId { get; set; }

    [Key(1)]
    public int ChunkIndex { get; set; }

    [Key(2)]
    public int ChunkCount { get; set; }

    [Key(3)]
    public byte[]? Payload { get; set; }
}
