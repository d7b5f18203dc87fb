using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

/// <summary>
/// The local player's own pose; the server takes the peer id from the connection, so the packet
/// carries TransformEntry's fields without PeerId, plus Sequence.
/// </summary>
[MessagePackObject]
public class PlayerTransformPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.PlayerTransform;

    /// <summary>
    /// Unsequenced: a lost pose is replaced by the next one, and Sequence lets the server drop
    /// stale ones.
    /// </summary>
    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Unsequenced;

    [Key(0)] public float X { get; set; }
    [Key(1)] public float Y { get; set; }
    [Key(2)] public float Z { get; set; }
    [Key(3)] public float Yaw { get; set; }
    [Key(4)] public float Pitch { get; set; }
    [Key(5)] public bool IsCrouching { get; set; }
    [Key(6)] public PawnMovementMode MovementMode { get; set; }
    [Key(7)] public bool IsMovingOnFloor { get; set; }
    [Key(8)] public float LocomotionBlendX { get; set; }
    [Key(9)] public float LocomotionBlendY { get; set; }
    [Key(10)] public float ViewOriginX { get; set; }
    [Key(11)] public float ViewOriginY { get; set; }
    [Key(12)] public float ViewOriginZ { get; set; }
    [Key(13)] public float ViewForwardX { get; set; }
    [Key(14)] public float ViewForwardY { get; set; }
    /// <summary>
    /// Defaults to -1 like TransformEntry, so an unset view forward is Godot's forward (0, 0, -1).
    /// </summary>
    [Key(15)] public float ViewForwardZ { get; set; } = -1f;

    /// <summary>
    /// Counts up from 1 per sent pose.
    /// </summary>
    [Key(16)] public uint Sequence { get; set; }
}

[MessagePackObject]
public class WorldTransformsPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.WorldTransforms;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Unsequenced;

    /// <summary>
    /// Clients ignore a packet whose tick is not newer than the last one they applied.
    /// </summary>
    [Key(0)]
    public ulong ServerTick { get; set; }

    [Key(1)]
    public TransformEntry[] Entries { get; set; } = Array.Empty<TransformEntry>();
}

[MessagePackObject]
public class PlayerTransformCorrectionPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.PlayerTransformCorrection;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The Sequence of the PlayerTransformPacket the server refused.
    /// </summary>
    [Key(0)]
    public uint RejectedSequence { get; set; }

    /// <summary>
    /// The last transform the server accepted for the peer, which the client snaps back to.
    /// </summary>
    [Key(1)]
    public TransformEntry Transform { get; set; } = new();
}

[MessagePackObject]
public class FootstepEventPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.FootstepEvent;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The peer whose pawn stepped.
    /// </summary>
    [Key(0)]
    public int PeerId { get; set; }

    [Key(1)]
    public int ClipIndex { get; set; }

    [Key(2)]
    public PawnMovementMode MovementMode { get; set; }

    /// <summary>
    /// Already attenuated by the server for the receiving listener's distance.
    /// </summary>
    [Key(3)]
    public float VolumeDb { get; set; }

    [Key(4)]
    public float MaxDistance { get; set; }
}
